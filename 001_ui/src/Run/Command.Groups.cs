/*
 * Lets the user build groups of duct, pipe and cable tray elements picked inside linked models,
 * and returns each group as a list of the linked elements' unique IDs. The flow is a Yes/No
 * prompt, then temporary isolation in the active view of the link instances that hold such
 * elements, then a picking loop per group, and finally a restore of the view. The rest of the file
 * holds shared handler instances, a configurable base URL and plain settings and manifest classes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure.Calvefen;
using Newtonsoft.Json;
using RevitPlugin_Solvivo_rest;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using RevitPlugin_Solvivo_rest.UI.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using Polygon = NetTopologySuite.Geometries.Polygon;
using RevitElement = Autodesk.Revit.DB.Element;
using Line = Autodesk.Revit.DB.Line;
using Point = Autodesk.Revit.DB.Point;
using System.Windows.Forms;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        public List<List<string>> PromptMultipleGroups(ExternalCommandData commandData)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            List<List<string>> groups = new List<List<string>>();

            // 1️⃣ Confirm with user
            var response = System.Windows.Forms.MessageBox.Show(
                "Do you want to start selecting groups of elements in the linked file?",
                "Group Selection",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            // Any answer other than Yes returns the empty list, so callers must cope with zero
            // groups.
            if (response != System.Windows.Forms.DialogResult.Yes)
            {
                System.Windows.Forms.MessageBox.Show("No groups selected.", "Info",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return groups;
            }

            // Despite its name, this collects ids of RevitLinkInstance elements in the host
            // document, not ids of elements inside the links.
            List<ElementId> visibleElementIds = new List<ElementId>();

            // 2️⃣ Temporarily isolate the link instances that contain ducts, pipes or cable trays
            FilteredElementCollector linkCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance));

            foreach (RevitLinkInstance link in linkCollector)
            {
                Document linkedDoc = link.GetLinkDocument();
                // GetLinkDocument returns null for a link that is not loaded, so such links are
                // skipped and never isolated.
                if (linkedDoc != null)
                {
                    // Two nested LogicalOrFilters combine the three categories, so an element of
                    // any one of them counts.
                    var elements = new FilteredElementCollector(linkedDoc)
                        .WherePasses(
                            new LogicalOrFilter(
                                new LogicalOrFilter(
                                    new ElementCategoryFilter(BuiltInCategory.OST_DuctCurves),
                                    new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves)),
                                new ElementCategoryFilter(BuiltInCategory.OST_CableTray)))
                        .ToElements();

                    if (elements.Any())
                    {
                        visibleElementIds.Add(link.Id);
                    }
                }
            }

            if (visibleElementIds.Count > 0)
            {
                // Isolation is done in its own committed transaction, and ShowElements then zooms
                // the view to the isolated link instances.
                using (Transaction t = new Transaction(doc, "Temporarily Isolate Elements"))
                {
                    t.Start();
                    uiDoc.ActiveView.IsolateElementsTemporary(visibleElementIds);
                    t.Commit();
                }
                uiDoc.ShowElements(visibleElementIds);
            }
            else
            {
                // When nothing qualifies, the view is left as it is and picking still goes ahead.
                System.Windows.Forms.MessageBox.Show("No Ducts, Pipes, or Cable Trays found in linked models to isolate.", "Nothing Found");
            }

            // 3️⃣ Group selection loop
            do
            {
                System.Windows.Forms.MessageBox.Show("Select elements for the group. Press ESC when done.", "Select Group");

                // Each pass of the outer loop starts a fresh list, so a group holds only the picks
                // made since the last ESC.
                List<string> groupUniqueIds = new List<string>();

                try
                {
                    // This loop has no exit condition of its own; it ends only when PickObject
                    // throws, which it does on ESC.
                    while (true)
                    {
                        // Use PickObject with a filter, directly on the linked element
                        Reference pickedRef = uiDoc.Selection.PickObject(
                            ObjectType.LinkedElement,
                            new LinkedMEPElementFilter(uiDoc),
                            "Select a Duct, Pipe, or Cable Tray element (ESC to finish group)"
                        );
                        if (pickedRef != null)
                        {
                            // Access the linked element directly
                            RevitLinkInstance linkInstance = doc.GetElement(pickedRef.ElementId) as RevitLinkInstance;
                            // The picked reference's ElementId is the link instance in the host
                            // document, so the cast recovers the instance whose document owns the
                            // element.
                            if (linkInstance != null)
                            {
                                Document linkedDoc = linkInstance.GetLinkDocument();
                                // LinkedElementId identifies the element inside the linked
                                // document, not in the host, so it must be looked up in linkedDoc.
                                ElementId elementIdInLinkedDoc = pickedRef.LinkedElementId;
                                Element linkedElement = linkedDoc.GetElement(elementIdInLinkedDoc);
                                if (linkedElement != null)
                                {
                                    // Picking the same element twice adds its UniqueId twice,
                                    // because nothing removes duplicates.
                                    groupUniqueIds.Add(linkedElement.UniqueId);

                                }
                            }
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // ESC pressed, group is finished
                    if (groupUniqueIds.Count > 0)
                    {
                        // A group is kept only if it has at least one element, so pressing ESC
                        // straight away adds nothing, yet the user is still asked about another
                        // group. The number in the message is the count after adding, so the first
                        // kept group reads "Group 1".
                        groups.Add(groupUniqueIds);
                        System.Windows.Forms.MessageBox.Show($"Group {groups.Count} added with {groupUniqueIds.Count} elements.");
                    }
                }

            } while (System.Windows.Forms.MessageBox.Show("Do you want to create another group?", "Continue?", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes);

            // Restore temporary visibility when done
            using (Transaction t = new Transaction(doc, "Restore Visibility"))
            {
                t.Start();
                // This runs after the loop whether or not anything was isolated, and it clears any
                // temporary hide or isolate in the active view.
                uiDoc.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                t.Commit();
            }

            return groups;
        }


        public ImplementSystemBending SystemBendHandler = new ImplementSystemBending();

        public MoveFunctionFromAsync moveFunctionFromAsync = new MoveFunctionFromAsync();
        public SystemBendFromAsync MidenexSystemBendingHandler = new SystemBendFromAsync();
        
        private List<(long, long)> clashF = new List<(long, long)>();
        public Command()
        {

        }


        /// <summary>
        /// The value is static and read once when the class is first used, and it falls back to the
        /// fixed default only when ReadSetting returns null.
        /// </summary>
        public static string BaseUrl = Services.ConfigManager.ReadSetting("BaseUrl") ?? "http://203.0.113.10:5199";
        /// <summary>
        /// These static handlers are shared by every Command instance, unlike the instance handler
        /// fields above.
        /// </summary>
        private static MoveLinkedHandler moveLinkedHandler = new MoveLinkedHandler();
        private static DeleteElementsHandler deleteHandler = new DeleteElementsHandler();
        private static SectionBoxHandler SetSectionBoxHandler = new SectionBoxHandler();

      
        /// <summary>
        /// Its properties match an update response carrying a success flag and a manifest, in the
        /// names a JSON serializer maps by default.
        /// </summary>
        public class UpdateManifestWrapper
        {
            public bool Success { get; set; }
            public UpdateManifest Manifest { get; set; }
        }

        public class UpdateManifest
        {
            public string Version { get; set; }
            public string DownloadUrl { get; set; }
            public string ReleaseNotes { get; set; }
        }

        /// <summary>
        /// Each property holds a separate maximum bend angle per system type, and all three default
        /// to 0 when not set.
        /// </summary>
        public class BendAngleSettings
        {
            public double DuctMaxAngle { get; set; }
            public double PipeMaxAngle { get; set; }
            public double CableTrayMaxAngle { get; set; }
        }

        /// <summary>
        /// The movement limits are nullable so an absent limit stays distinct from zero, while the
        /// gap values default to 0 when not set.
        /// </summary>
        public class MaintenanceSettings
        {
            public double? DuctMaxMovement { get; set; }
            public double? PipeMaxMovement { get; set; }
            public double? CableTrayMaxMovement { get; set; }
            public double DuctGap { get; set; }
            public double PipeGap { get; set; }
            public double CableTrayGap { get; set; }
            public double MechanicalEquipmentGap { get; set; }
        }
    }


}
