/*
 * Loads saved bending systems from a JSON file the user picks and returns them as BendingSystem
 * objects. LoadBendingSystemFromJson opens a file dialog and deserializes the chosen file into a
 * SaveSystemBendDict. It then writes that file's orientation and rotation transform into the
 * shared Run.GlobalData state. Next it builds one BendingSystem per saved entry, logging each
 * entry's movement, axis, element boxes, cut points and resolved clash pairs. Callers get an empty
 * list when the dialog is cancelled, and any exception after a file is chosen is shown in a
 * message box instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using g3;
using Newtonsoft.Json;
using Run;
using static Run.GlobalData;
using Transform = Autodesk.Revit.DB.Transform;

namespace DataStructure
{
    public class BendingDataReader
    {
        public static List<BendingSystem> LoadBendingSystemFromJson()
        {
            // File open dialog
            var fileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                Title = "Select a JSON File"
            };
            // Created before the dialog opens, so every exit path returns a list and never null.
            // It stays empty on cancel, and after an exception it holds only the systems added
            // before the failure.
            List<BendingSystem> returnList = new List<BendingSystem>();

            // Only an OK result loads anything; cancelling or closing the dialog goes straight to
            // returning the empty list.
            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string jsonFilePath = fileDialog.FileName;
                try
                {
                    // Read the JSON file content
                    string jsonContent = System.IO.File.ReadAllText(jsonFilePath);
                    // Deserialize JSON using JsonSerializerSettings
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        Culture = CultureInfo.InvariantCulture
                    };

                    // Deserializes with the invariant culture, so number and text conversions
                    // don't depend on the machine's regional settings.
                    SaveSystemBendDict jsonData = JsonConvert.DeserializeObject<SaveSystemBendDict>(jsonContent,settings);



                    Run.GlobalData.Orientation = jsonData.Orientation;
                    // The global transform is reset to identity and then given each basis and the
                    // origin from the file. These globals are written before any system is built,
                    // so a failure later in the loop still leaves them updated.
                    Run.GlobalData.RotateTransform = Transform.Identity;
                    // RotateTransform must hold at least four triples, read in order as BasisX,
                    // BasisY, BasisZ and Origin, with Item1 to Item3 taken as X, Y and Z. Fewer
                    // entries throw and end in the error message box.
                    Run.GlobalData.RotateTransform.BasisX = new XYZ(jsonData.RotateTransform[0].Item1, jsonData.RotateTransform[0].Item2,
                        jsonData.RotateTransform[0].Item3);
                    Run.GlobalData.RotateTransform.BasisY = new XYZ(jsonData.RotateTransform[1].Item1, jsonData.RotateTransform[1].Item2,
                        jsonData.RotateTransform[1].Item3);
                    Run.GlobalData.RotateTransform.BasisZ = new XYZ(jsonData.RotateTransform[2].Item1, jsonData.RotateTransform[2].Item2,
                        jsonData.RotateTransform[2].Item3);
                    Run.GlobalData.RotateTransform.Origin = new XYZ(jsonData.RotateTransform[3].Item1, jsonData.RotateTransform[3].Item2,
                        jsonData.RotateTransform[3].Item3);

 
                    // One-based counter, used only to number the systems in the log.
                    int count = 0;
                    foreach (var item in jsonData.BendingSystems)
                    {
                        count++;
                        Run.InputOutput.Log($"System number is : {count}",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1155,
                            "LoadBendingSystemFromJson");
                        InputOutput.Log("***********", "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1157,
                            "LoadBendingSystemFromJson");
                        InputOutput.Log($"Count of clashes resolved is {item.ClashesResolved.Count}",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1158,
                            "LoadBendingSystemFromJson");

                        BendingSystem system = new BendingSystem();
                        system.Movement = item.Movement;
                        Run.InputOutput.Log($"The movement is {system.Movement}",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1161,
                            "LoadBendingSystemFromJson");
                        Run.InputOutput.Log("The axis displacement is " + item.Axis,
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1162,
                            "LoadBendingSystemFromJson");
                        Run.InputOutput.Log("now printing the box and bounding box",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1163,
                            "LoadBendingSystemFromJson");
                        foreach (var entry in item.Elements)
                        {
                            Run.InputOutput.Log($"analyze: {entry.Key} -> {entry.Value.MinX} {entry.Value.MinY} {entry.Value.MinZ} {entry.Value.MaxX} {entry.Value.MaxY} {entry.Value.MaxZ}", "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1166, "LoadBendingSystemFromJson");
                        }

                        Run.InputOutput.Log("now printing the cutpoints",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1168,
                            "LoadBendingSystemFromJson");

                        foreach (var entry in item.CutPoints)
                        {
                            Run.InputOutput.Log(
                                $"analyze: {entry.Item3} --> {entry.Item1.X} {entry.Item1.Y} {entry.Item1.Z} {entry.Item2.X} {entry.Item2.Y} {entry.Item2.Z} ",
                                "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1171,
                                "LoadBendingSystemFromJson");
                        }


                        // Axis, elements and resolved clashes are assigned as read from the entry,
                        // while cut points are rebuilt below.
                        system.axis = item.Axis;
                        system.elements = item.Elements;
                        system.clashesResolved = item.ClashesResolved;
                        foreach (var a in item.ClashesResolved)
                        {
                            InputOutput.Log("F: " + a.Item1 + " and S: " + a.Item2,
                                "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1179,
                                "LoadBendingSystemFromJson");
                        }

                        // Projects each cut point into a new list of (Item1, Item2, Item3) tuples.
                        // Item1 and Item2 are the two points logged as X/Y/Z above, and Item3 is
                        // the value logged ahead of them.
                        system.cutPoints = item.CutPoints
                            .Select(item => (item.Item1, item.Item2, item.Item3))
                            .ToList();
                        // Systems are added in the file's order, so list index n matches log
                        // system number n + 1.
                        returnList.Add(system);
                    

                    }


                    if (jsonData != null)
                    {

                        Run.InputOutput.Log("Successfully loaded BendingSystemJSON from file.",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1186,
                            "LoadBendingSystemFromJson");

                    }
                    else
                    {

                        Run.InputOutput.Log("Failed to deserialize the JSON file.",
                            "C:\\Users\\user1\\Desktop\\Sample_MCP\\MCPServer\\copilot\\listener\\build\\DataStructure\\Bending.cs", 1191,
                            "LoadBendingSystemFromJson");
                    }





                }
                catch (Exception ex)
                {
                    // Failures such as a missing or malformed file, or too few transform entries,
                    // land here. The error is only shown, not logged or rethrown, and the method
                    // still returns returnList.
                    System.Windows.Forms.MessageBox.Show("Error loading JSON file: " + ex.Message);
                }
            }

            return returnList;
        }

        
    }
}
