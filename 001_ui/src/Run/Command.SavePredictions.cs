/*
 * Turns predicted element movements and bend data into files in the user's Downloads folder, and
 * loads per-category limits from JSON settings files in the shared application data folder.
 * SaveDict compares predicted boxes against the originals in GlobalData.Coordinates and writes
 * moved elements as CSV rows mapped back into each linked document's own frame. SaveBendDict and
 * SaveSystemBendDict do the same kind of mapping through the inverse of each document's instance
 * transform. The settings loaders fill GlobalData dictionaries keyed by category name, and
 * CheckMovement reads MaxMovementAllowed, so GetMaxMovementFromSettings has to run before any
 * movement check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CredentialManagement;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.Revit.ApplicationServices.Application;
using RevitPlugin_Solvivo_rest;
using RevitPlugin_Solvivo_rest.UI.Views;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using static Run.Command;
using DataStructure;
using System.Windows.Controls;
using Autodesk.Revit.DB.Electrical;
using g3;
using XYZ = Autodesk.Revit.DB.XYZ;



namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Writes one CSV row per element whose predicted minimum corner differs from its original,
        /// giving the element's own bounding box shifted by the predicted deltas. Keys of
        /// coordinates.Coordinates must also exist in GlobalData.Coordinates and
        /// GlobalData.Documents. A missing key throws, the catch below logs it, and writing stops
        /// with only the rows written so far.
        /// </summary>
        public static void SaveDict(Dictionary<Document, Transform> Instances, CoordinatesDto coordinates, string projectName)
        {
            // The file name joins the project name and a yyyyMMdd_HHmmss timestamp, so each run
            // makes a new file instead of overwriting the last one.
            string path = Path.Combine(@Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"Downloads", $"Prediction_SOLVIVO_{projectName}__{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // The path is kept in GlobalData so a later step can find the file just written.
            GlobalData.MovementPath = path;
            try
            {
                using (StreamWriter writer = new StreamWriter(path))
                {
                    writer.WriteLine("Id,MinX,MinY,MinZ,MaxX,MaxY,MaxZ,ElementId");
                    foreach (var key in coordinates.Coordinates)
                    {
                        // Only the three Min values are compared, so an element whose Max values
                        // changed but whose Min values did not gets no row.
                        if (key.Value["MinX"] != GlobalData.Coordinates[key.Key]["MinX"] ||
                            key.Value["MinY"] != GlobalData.Coordinates[key.Key]["MinY"] ||
                            key.Value["MinZ"] != GlobalData.Coordinates[key.Key]["MinZ"])
                        {
                            // Resolves the key to its element inside the document that
                            // GlobalData.Documents maps the key to.
                            var parsedId = new RevitElement(GlobalData.Documents[key.Key], key.Key);
                            if (parsedId.element.UniqueId == "92a5848e-a39a-4019-ae98-1bd108ab8315-002028cc")
                            {
                                InputOutput.Log("Here");
                            }
                            // Documents with no entry in GlobalData.Instances are treated as
                            // already sitting in the global frame, so they use the identity
                            // transform.
                            var selected_transform = GlobalData.Instances.ContainsKey(GlobalData.Documents[key.Key]) ? GlobalData.Instances[GlobalData.Documents[key.Key]] : Transform.Identity;
                            // The combined transform is the instance transform followed by the
                            // RotateTransform member; a null RotateTransform counts as identity.
                            var total_transform = selected_transform.Multiply(RotateTransform ?? Transform.Identity);
                            var inverse_transform = total_transform.Inverse;
                            var orientation = GetOrientation(parsedId.element, total_transform);
                            // The box is computed with the instance transform only, without the
                            // rotation. It is read as six values: min X, Y, Z, then max X, Y, Z.
                            var boundingBox = GetBoundingBox2(parsedId.element, selected_transform);

                            // Each delta is predicted minus original, in the units the coordinates
                            // are stored in. For example, a predicted MinZ of 3150 against an
                            // original of 3000 gives deltaMinZ = 150.
                            double deltaMinX = (double)coordinates.Coordinates[key.Key]["MinX"] - GlobalData.Coordinates[key.Key]["MinX"];
                            double deltaMinY = (double)coordinates.Coordinates[key.Key]["MinY"] - GlobalData.Coordinates[key.Key]["MinY"];
                            double deltaMinZ = (double)coordinates.Coordinates[key.Key]["MinZ"] - GlobalData.Coordinates[key.Key]["MinZ"];

                            double deltaMaxX = (double)coordinates.Coordinates[key.Key]["MaxX"] - GlobalData.Coordinates[key.Key]["MaxX"];
                            double deltaMaxY = (double)coordinates.Coordinates[key.Key]["MaxY"] - GlobalData.Coordinates[key.Key]["MaxY"];
                            double deltaMaxZ = (double)coordinates.Coordinates[key.Key]["MaxZ"] - GlobalData.Coordinates[key.Key]["MaxZ"];

                            // Deltas are divided by 304.8 to convert millimetres into Revit's
                            // internal feet before going through inverse_transform, then
                            // multiplied back to millimetres. For example, 150 becomes about 0.492
                            // feet before the transform is applied.
                            var moveMin = inverse_transform.OfPoint(new XYZ(deltaMinX / 304.8, deltaMinY / 304.8, deltaMinZ / 304.8));
                            var moveMax = inverse_transform.OfPoint(new XYZ(deltaMaxX / 304.8, deltaMaxY / 304.8, deltaMaxZ / 304.8));
                            moveMin = moveMin * 304.8;
                            moveMax = moveMax * 304.8;

                            // Add the delta movement to original points
                            var final1 = new XYZ(boundingBox[0] + moveMin.X, boundingBox[1] + moveMin.Y, boundingBox[2] + moveMin.Z);
                            var final2 = new XYZ(boundingBox[3] + moveMax.X, boundingBox[4] + moveMax.Y, boundingBox[5] + moveMax.Z);

                            // Write new oriented movement points
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}",
                                key.Key,
                                final1.X, final1.Y, final1.Z,
                                final2.X, final2.Y, final2.Z

                            ));


                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including file access or a missing key, is only logged. The file
                // may be left partly written.
                InputOutput.Log(e.ToString());
            }
            // This dialog appears even when the catch above has run.
            TaskDialog.Show("Final Step", "Saved the predictions in the 'Downloads' folder, now Implement the predictions");

        }


        /// <summary>
        /// Joins the three coordinates with semicolons, so one point fits in one comma-separated
        /// CSV column. For example, (1.5, 2, 3) becomes "1.5;2;3". The point is logged before it is
        /// formatted.
        /// </summary>
        private static string FormatXYZ(XYZ point)
        {
            if (point == null)
            {
                InputOutput.Log("null");
            }
            InputOutput.Log(point.ToString());
            // Manually format with a semicolon as the separator
            return string.Format(CultureInfo.InvariantCulture,
                "{0};{1};{2}", point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Writes two CSV sections to a timestamped Downloads file. The first lists bends with four
        /// points each, and the second lists pipe bends with two points each. Every point is mapped
        /// into its element's own document frame. Unlike SaveDict, this path is not stored in
        /// GlobalData.MovementPath.
        /// </summary>
        public static void SaveBendDict(BendingResponse bendResponse, string projectName)
        {
            string path = Path.Combine(
                @Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                @"Downloads",
                $"Prediction_SOLVIVO_{projectName}__{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            );

            try
            {
                // Now access bendResponse.BendsList
                List<bend> bends = bendResponse.BendsList;
                // Both lists are used without a null check. A null list throws inside the try
                // block, so the error is only logged.
                List<pipeBend> pipebends = bendResponse.PipeBendsList;

                using (StreamWriter writer = new StreamWriter(path))
                {
                    writer.WriteLine("Bends List");
                    writer.WriteLine("elId,point11,point1,point2,point22,displacement_axis,displacement_value");

                    foreach (var b in bends)
                    {
                        string elId = b.Id;

                        XYZ point11 = new XYZ(b.point11.X, b.point11.Y, b.point11.Z);
                        XYZ point1 = new XYZ(b.point1.X, b.point1.Y, b.point1.Z);
                        XYZ point2 = new XYZ(b.point2.X, b.point2.Y, b.point2.Z);
                        XYZ point22 = new XYZ(b.point22.X, b.point22.Y, b.point22.Z);

                        string displacement_axis = b.displacement_axis;
                        double displacement_value = b.displacement_value;
                        // The document is looked up by the full bend Id, not by an '_' prefix as
                        // in SaveSystemBendDict. Only the inverse of the instance transform is
                        // applied here, with no RotateTransform.
                        var selected_transform = (GlobalData.Instances.ContainsKey(GlobalData.Documents[elId]) ? GlobalData.Instances[GlobalData.Documents[elId]] : Transform.Identity).Inverse;
                        // Transform points for each point
                        string p11Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point11.X / 304.8, point11.Y / 304.8, point11.Z / 304.8)) * 304.8);
                        string p1Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point1.X / 304.8, point1.Y / 304.8, point1.Z / 304.8)) * 304.8);
                        string p2Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point2.X / 304.8, point2.Y / 304.8, point2.Z / 304.8)) * 304.8);
                        string p22Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point22.X / 304.8, point22.Y / 304.8, point22.Z / 304.8)) * 304.8);

                        // Build CSV line for this bend (beware of commas in text fields)
                        string line = $"{elId},{p11Source},{p1Source},{p2Source},{p22Source},{displacement_axis},{displacement_value.ToString(CultureInfo.InvariantCulture)}";


                        writer.WriteLine(line);
                    }
                    // A section marker line. No map rows are written after it in this method.
                    writer.WriteLine("NewElements Map");

                    writer.WriteLine("Pipes Bends List");
                    writer.WriteLine("elId,point1,point2,displacement_axis,displacement_value");
                    foreach (var b in pipebends)
                    {
                        string elId = b.Id;

                        XYZ point1 = new XYZ(b.point1.X, b.point1.Y, b.point1.Z);
                        XYZ point2 = new XYZ(b.point2.X, b.point2.Y, b.point2.Z);

                        string displacement_axis = b.displacement_axis;
                        double displacement_value = b.displacement_value;
                        // As in the first loop, an Id that is missing from GlobalData.Documents
                        // throws. That ends the file at the last complete row.
                        var selected_transform = (GlobalData.Instances.ContainsKey(GlobalData.Documents[elId]) ? GlobalData.Instances[GlobalData.Documents[elId]] : Transform.Identity).Inverse;
                        // Transform points for each point
                        string p1Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point1.X / 304.8, point1.Y / 304.8, point1.Z / 304.8)) * 304.8);
                        string p2Source = FormatXYZ(selected_transform.OfPoint(new XYZ(point2.X / 304.8, point2.Y / 304.8, point2.Z / 304.8)) * 304.8);

                        // Build CSV line for this bend (beware of commas in text fields)
                        string line = $"{elId},{p1Source},{p2Source},{displacement_axis},{displacement_value.ToString(CultureInfo.InvariantCulture)}";

                        writer.WriteLine(line);
                    }
                    writer.WriteLine("NewElements Map");
                }
            }
            catch (Exception e)
            {
                InputOutput.Log(e.ToString());
            }

            TaskDialog.Show("Final Step", "Saved the predictions in the 'Downloads' folder, now Implement the predictions");
        }

        /// <summary>
        /// Converts every bending subsystem into its owning document's frame, serialises the
        /// result, together with the orientation and RotateTransform, as indented JSON, stores it
        /// in GlobalData and writes it to Downloads. Only the serialisation and file step is inside
        /// the try block. An error while converting the subsystems leaves the method uncaught.
        /// </summary>
        public static void SaveSystemBendDict(List<BendingSystem> bendResponse, string projectName)
        {
            var inv = GlobalData.RotateTransform?.Inverse ?? Transform.Identity;

            List<BendingSystemJSON> finalBendDict = new List<BendingSystemJSON>();
            InputOutput.Log("The number of SubSystems are : " +  bendResponse.Count.ToString());
            foreach (var subsystem in bendResponse)
            {
                // The owning document is taken from the first element key, cut at the first '_'.
                // For example, "12345_2" becomes "12345". That one transform is then used for
                // every element and cut point in the subsystem. An empty elements collection
                // leaves a null key, so the Split call throws.
                var firstelement = subsystem.elements.FirstOrDefault().Key;
                firstelement = firstelement.Split('_')[0];
                InputOutput.Log(firstelement);
                var doc = GlobalData.Documents[firstelement];
                var selected_transform = GlobalData.Instances.ContainsKey(doc) ? GlobalData.Instances[doc] : Transform.Identity;
                var finalTransform = selected_transform.Inverse;
                var bjson = new BendingSystemJSON();
                bjson.Axis = subsystem.axis;
                bjson.Movement = subsystem.Movement;
                bjson.ClashesResolved = subsystem.clashesResolved;
                InputOutput.Log(bjson.ClashesResolved.ToString());
                InputOutput.Log("Now transforming cutpoints");
                // Each cut point is a (from, to, key) triple. Both ends go through the inverse
                // instance transform at feet scale and are stored as Vector3 values in
                // millimetres, with the key unchanged.
                foreach (var p in subsystem.cutPoints)
                {
                    var (from, to, key) = p;
                    InputOutput.Log(p.ToString());
                    var transform_from = finalTransform.OfPoint(new XYZ(from.X / 304.8, from.Y / 304.8, from.Z / 304.8));
                    var transform_to = finalTransform.OfPoint(new XYZ(to.X / 304.8, to.Y / 304.8, to.Z / 304.8));
                    bjson.CutPoints.Add(new Tuple<Vector3, Vector3, string>(
                        new Vector3(transform_from.X * 304.8, transform_from.Y * 304.8, transform_from.Z * 304.8),
                        new Vector3(transform_to.X * 304.8, transform_to.Y * 304.8, transform_to.Z * 304.8),
                        key
                    ));
                }
                InputOutput.Log("Now transforming elements");
                foreach ((string elementId, Cuboid cuboid) in subsystem.elements)
                {


                    // All eight corners are transformed because a rotation can move any corner to
                    // an extreme. For example, rotating 90° about Z turns a box with X 0..100 and
                    // Y 0..50 into one with X -50..0 and Y 0..100.
                    var xyzList = new List<XYZ> {
                                new XYZ(cuboid.MinX/304.8, cuboid.MinY/304.8, cuboid.MinZ/304.8),
                                new XYZ(cuboid.MinX/304.8, cuboid.MinY/304.8, cuboid.MaxZ/304.8),
                                new XYZ(cuboid.MinX/304.8, cuboid.MaxY/304.8, cuboid.MinZ/304.8),
                                new XYZ(cuboid.MinX/304.8, cuboid.MaxY/304.8, cuboid.MaxZ/304.8),
                                new XYZ(cuboid.MaxX/304.8, cuboid.MinY/304.8, cuboid.MinZ/304.8),
                                new XYZ(cuboid.MaxX/304.8, cuboid.MinY/304.8, cuboid.MaxZ/304.8),
                                new XYZ(cuboid.MaxX/304.8, cuboid.MaxY/304.8, cuboid.MinZ/304.8),
                                new XYZ(cuboid.MaxX/304.8, cuboid.MaxY/304.8, cuboid.MaxZ/304.8)
                            }.Select(c => finalTransform.OfPoint(c).Multiply(304.8)).ToList();

                    // The min and max over the transformed corners give the axis-aligned box that
                    // encloses the rotated cuboid, so its size can grow under rotation.
                    var MinX = xyzList.Min(p => p.X);
                    var MaxX = xyzList.Max(p => p.X);
                    var MinY = xyzList.Min(p => p.Y);
                    var MaxY = xyzList.Max(p => p.Y);
                    var MinZ = xyzList.Min(p => p.Z);
                    var MaxZ = xyzList.Max(p => p.Z);

                    var newCubound = new Cuboid(MinX, MinY, MinZ, MaxX, MaxY, MaxZ, elementId);
                    bjson.Elements.Add(elementId, newCubound);

                }
                finalBendDict.Add(bjson);
            }

            // ReferenceLoopHandling.Ignore skips self-referencing members instead of throwing.
            // InvariantCulture keeps decimal points fixed whatever the machine locale is.
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.Indented,
                Culture = System.Globalization.CultureInfo.InvariantCulture
            };


            try
            {
                InputOutput.Log("Now creating the system bend dict");
                var save = new DataStructure.SaveSystemBendDict();
                save.BendingSystems = finalBendDict;
                save.Orientation = GlobalData.Orientation;
                // The transform is saved as four triples in a fixed order: BasisX, BasisY, BasisZ,
                // then Origin. Identity is used when RotateTransform is null, and any reader has
                // to keep this order.
                save.RotateTransform = new List<(double, double, double)>();
                var rotate = GlobalData.RotateTransform ?? Transform.Identity;
                save.RotateTransform.Add((rotate.BasisX.X, rotate.BasisX.Y, rotate.BasisX.Z));
                save.RotateTransform.Add((rotate.BasisY.X, rotate.BasisY.Y, rotate.BasisY.Z));
                save.RotateTransform.Add((rotate.BasisZ.X, rotate.BasisZ.Y, rotate.BasisZ.Z));
                save.RotateTransform.Add((rotate.Origin.X, rotate.Origin.Y, rotate.Origin.Z));
                InputOutput.Log("Now saving the system bend dict");
                InputOutput.Log("INCEPTION");
                string jsonString = JsonConvert.SerializeObject(save, settings);
                InputOutput.Log(jsonString);
                // The same JSON is kept in memory so the automatic bending step can use it without
                // reading the file.
                GlobalData.dataforAutomaticBendingImplementation = jsonString;

                // This file name has no timestamp, so a rerun for the same project replaces the
                // earlier file.
                string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"Downloads", "BendData_Solvivo_" + projectName + ".json");

                using (StreamWriter writer = new StreamWriter(filepath))
                {
                    writer.WriteLine(jsonString);
                }
            }
            catch (Exception e)
            {
                InputOutput.Log(e.ToString() + "---------" + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the lowest bounding-box minimum Z in the global frame, taken over every
        /// sprinkler family instance in all the given documents. The starting value of 100000 is
        /// returned unchanged when no sprinklers are found.
        /// </summary>
        public double FalseCeilingUsingLightingFixtures(Document doc, List<Document> Documents)
        {
            InputOutput.Log(";");
            List<Element> elements = new List<Element>();
            foreach (
                    Document document
                    in Documents
                )
            {
                // Filter all sprinklers
                FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_Sprinklers);
                InputOutput.Log("The Total Sprinklers are : " + collector.Count().ToString());
                // Iterate through each sprinkler
                foreach (Element element in collector)
                {
                    elements.Add(element);
                }
            }
            int count = 0;
            double zmin = 100000;
            foreach (Element element in elements)
            {
                // The global transform is built per element from its own document, so elements
                // from different linked models are compared in one frame.
                Transform finaltransform = GetModelToGlobalTransform(element.Document, RotateTransform, GlobalData.Instances);
                double[] boundingBox = GetBoundingBox2(element, finaltransform);
                double zminrelative;
                double minX = boundingBox[0];
                double minY = boundingBox[1];
                double minZ = boundingBox[2];
                double maxX = boundingBox[3];
                double maxY = boundingBox[4];
                double maxZ = boundingBox[5];
                zminrelative = minZ;
                zmin = Math.Min(zmin, zminrelative);
                count++;

            }
            return zmin;
        }

        /// <summary>
        /// Fills the Ducts, Pipes and Cable Trays bend angle limits from the JSON file. When the
        /// file is missing or deserialises to null, the existing values are left unchanged. Read or
        /// parse errors are shown to the user in a message box.
        /// </summary>
        public void GetBendAngleSettingsFromFile()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI");
            string path = Path.Combine(folderPath, "bend_angle_settings.json");

            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);

                    var settings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };

                    BendAngleSettings bendAngleSettings = JsonConvert.DeserializeObject<BendAngleSettings>(json, settings);

                    if (bendAngleSettings != null)
                    {
                        GlobalData.BendAngleMaximums["Ducts"] = bendAngleSettings.DuctMaxAngle;
                        GlobalData.BendAngleMaximums["Pipes"] = bendAngleSettings.PipeMaxAngle;
                        GlobalData.BendAngleMaximums["Cable Trays"] = bendAngleSettings.CableTrayMaxAngle;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Failed to load bend angle settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the maintenance gaps for four categories from maintenance_settings.json. The
        /// category names must match the keys other code uses for GlobalData.MaintenanceGaps. A
        /// missing file or null result leaves the current gaps as they are.
        /// </summary>
        public void GetMaintenanceGapsFromSettings()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI");
            string path = Path.Combine(folderPath, "maintenance_settings.json");

            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);

                    var settings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };

                    MaintenanceSettings maintenanceSettings = JsonConvert.DeserializeObject<MaintenanceSettings>(json, settings);

                    if (maintenanceSettings != null)
                    {
                        GlobalData.MaintenanceGaps["Ducts"] = maintenanceSettings.DuctGap;
                        GlobalData.MaintenanceGaps["Pipes"] = maintenanceSettings.PipeGap;
                        GlobalData.MaintenanceGaps["Cable Trays"] = maintenanceSettings.CableTrayGap;
                        GlobalData.MaintenanceGaps["Mechanical Equipments"] = maintenanceSettings.MechanicalEquipmentGap;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Failed to load settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Every path through this method sets all three MaxMovementAllowed entries: file values
        /// where present, otherwise the 2000 default. That lets the finally block and CheckMovement
        /// read them without a missing-key error. It reads the same file as
        /// GetMaintenanceGapsFromSettings.
        /// </summary>
        public void GetMaxMovementFromSettings()
        {
            const double DefaultMaxMovement = 2000.0;

            // A null configured value, for example a category absent from the JSON, falls back to
            // the default and is logged. For example, a file that sets only the pipe value gives
            // Pipes that value and 2000 for Ducts and Cable Trays.
            double ResolveMaxMovement(double? configuredValue, string systemName)
            {
                if (configuredValue.HasValue)
                {
                    return configuredValue.Value;
                }

                InputOutput.Log($"{systemName} max movement missing in maintenance_settings.json. Using default {DefaultMaxMovement}.");
                return DefaultMaxMovement;
            }

            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI");
            string path = Path.Combine(folderPath, "maintenance_settings.json");

            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    InputOutput.Log("JSON: " + json);

                    var settings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };

                    MaintenanceSettings maintenanceSettings = JsonConvert.DeserializeObject<MaintenanceSettings>(json, settings);

                    if (maintenanceSettings != null)
                    {
                        GlobalData.MaxMovementAllowed["Ducts"] = ResolveMaxMovement(maintenanceSettings.DuctMaxMovement, "Ducts");
                        GlobalData.MaxMovementAllowed["Pipes"] = ResolveMaxMovement(maintenanceSettings.PipeMaxMovement, "Pipes");
                        GlobalData.MaxMovementAllowed["Cable Trays"] = ResolveMaxMovement(maintenanceSettings.CableTrayMaxMovement, "Cable Trays");
                    }
                    else
                    {
                        GlobalData.MaxMovementAllowed["Ducts"] = DefaultMaxMovement;
                        GlobalData.MaxMovementAllowed["Pipes"] = DefaultMaxMovement;
                        GlobalData.MaxMovementAllowed["Cable Trays"] = DefaultMaxMovement;
                    }
                }
                else
                {
                    GlobalData.MaxMovementAllowed["Ducts"] = DefaultMaxMovement;
                    GlobalData.MaxMovementAllowed["Pipes"] = DefaultMaxMovement;
                    GlobalData.MaxMovementAllowed["Cable Trays"] = DefaultMaxMovement;
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error : " + ex.Message);
                System.Windows.Forms.MessageBox.Show("Failed to load max movement settings: " + ex.Message);

                GlobalData.MaxMovementAllowed["Ducts"] = DefaultMaxMovement;
                GlobalData.MaxMovementAllowed["Pipes"] = DefaultMaxMovement;
                GlobalData.MaxMovementAllowed["Cable Trays"] = DefaultMaxMovement;
            }
            finally
            {
                InputOutput.Log($"Max movement Ducts: {GlobalData.MaxMovementAllowed["Ducts"]} Pipes: {GlobalData.MaxMovementAllowed["Pipes"]} Cable Trays: {GlobalData.MaxMovementAllowed["Cable Trays"]}");
            }
        }


        /// <summary>
        /// Check if the element is moved more than the maximum movement allowed
        /// </summary>
        /// <param name="originalCoordinates">List of min and max coordinates before prediction</param>
        /// <param name="finalCoordinates">List of min and max coordinates after prediction</param>
        /// <param name="categoryName">Type of this element exported</param>
        /// <returns>boolean for if the limit is exceeded or not</returns>
        private bool CheckMovement(Dictionary<string, double> originalCoordinates, Dictionary<string, double> finalCoordinates, string categoryName)
        {
            try
            {
                if (!GlobalData.MaxMovementAllowed.ContainsKey(categoryName))
                {
                    InputOutput.Log("No limit set for this category: " + categoryName);
                    return false;
                }

                double maxAllowed = GlobalData.MaxMovementAllowed[categoryName];

                InputOutput.Log($"The max movement allowed for this {categoryName} category is: {maxAllowed}");

                foreach (var kvp in finalCoordinates)
                {
                    string cKey = kvp.Key;
                    if (originalCoordinates.ContainsKey(cKey))
                    {
                        double diff = Math.Abs(kvp.Value - originalCoordinates[cKey]);
                        if (diff > maxAllowed + 5)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in CheckMovement: " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// An element stays put if it is listed as sloped or immovable, or if its IsPinned entry
        /// equals 1. Any other IsPinned value, or no entry at all, counts as not pinned.
        /// </summary>
        private bool shouldBeMoved(Element element)
        {
            var UniqueId = element.UniqueId;
            return !GlobalData.slopedPipes.Contains(UniqueId) && !GlobalData.ImmovablePipes.Contains(UniqueId) && !(GlobalData.IsPinned.ContainsKey(UniqueId) && GlobalData.IsPinned[UniqueId] == 1);
        }
        /// <summary>
        /// Returns true when any of the six bounds differs according to AreEqual. Unlike the
        /// Min-only test in SaveDict, this includes the Max values. A missing key in either
        /// dictionary throws KeyNotFoundException.
        /// </summary>
        public bool IsElementMoved(Dictionary<string, double> originalCoordinate, Dictionary<string, double> finalMovement)
        {
            // Check MinX, MinY, MinZ, MaxX, MaxY, and MaxZ for movement
            return !AreEqual(originalCoordinate["MinX"], finalMovement["MinX"]) ||
                   !AreEqual(originalCoordinate["MinY"], finalMovement["MinY"]) ||
                   !AreEqual(originalCoordinate["MinZ"], finalMovement["MinZ"]) ||
                   !AreEqual(originalCoordinate["MaxX"], finalMovement["MaxX"]) ||
                   !AreEqual(originalCoordinate["MaxY"], finalMovement["MaxY"]) ||
                   !AreEqual(originalCoordinate["MaxZ"], finalMovement["MaxZ"]);
        }

    }
}
