using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    public class GetRevitSelectionHandler : IExternalEventHandler
    {
        // Set this delegate before raising the external event.
        // It will be called with the list of UniqueIds of the current Revit selection.
        public Action<List<string>> OnSelectionReceived { get; set; }

        /// <summary>
        /// OnSelectionReceived runs only when resolution completes. If anything throws, including a
        /// null ActiveUIDocument, the error is only logged and the callback is never called.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;

                ICollection<Autodesk.Revit.DB.ElementId> selectionIds = uidoc.Selection.GetElementIds();

                // Resolve to UniqueIds: same-doc elements are found directly;
                // elements from linked documents fall back to linked-doc lookup.
                List<string> uniqueIds = new List<string>();
                // Ids that resolve in neither the host nor any loaded link are skipped, so
                // uniqueIds can be shorter than the selection. The log records both counts.
                foreach (Autodesk.Revit.DB.ElementId selId in selectionIds)
                {
                    Autodesk.Revit.DB.Element el = doc.GetElement(selId);
                    if (el != null)
                    {
                        uniqueIds.Add(el.UniqueId);
                        continue;
                    }

                    // Element lives in a linked document – search all loaded link documents
                    var linkInstances = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance))
                        .Cast<Autodesk.Revit.DB.RevitLinkInstance>();

                    // The first link document holding an element with this id wins. The same id
                    // can exist in several links.
                    foreach (var inst in linkInstances)
                    {
                        Autodesk.Revit.DB.Document linkedDoc = inst.GetLinkDocument();
                        if (linkedDoc == null) continue;

                        Autodesk.Revit.DB.Element linkedEl = linkedDoc.GetElement(selId);
                        if (linkedEl != null)
                        {
                            uniqueIds.Add(linkedEl.UniqueId);
                            break;
                        }
                    }
                }

                Run.InputOutput.Log($"GetRevitSelectionHandler: resolved {uniqueIds.Count} UIDs from {selectionIds.Count} selected IDs");
                OnSelectionReceived?.Invoke(uniqueIds);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error in GetRevitSelectionHandler: " + ex.Message);
            }
        }

        public string GetName()
        {
            return "GetRevitSelection";
        }
    }
}
