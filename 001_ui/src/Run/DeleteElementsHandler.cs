/*
 * Runs in Revit's API context when its ExternalEvent is raised. It narrows the shared
 * GlobalData.IdsToDelete list to ids that still resolve in the active document, deletes them in
 * one transaction, and empties the list only after a commit or when nothing was left to delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Run
{
    /// <summary>
    /// Deletes the elements listed in <see cref="GlobalData.IdsToDelete"/> from the active document
    /// (raised through an ExternalEvent), then empties the list.
    /// </summary>
    public class DeleteElementsHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                InputOutput.Log("DeleteElementsHandler: no active document.");
                return;
            }

            // Null, invalid, duplicate and already-deleted ids are dropped, so the batch holds
            // only ids the document still has.
            List<ElementId> ids = GlobalData.IdsToDelete
                .Where(id => id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                GlobalData.IdsToDelete.Clear();
                return;
            }

            using (Transaction t = new Transaction(doc, "Delete Elements"))
            {
                try
                {
                    t.Start();
                    doc.Delete(ids);
                    t.Commit();
                    InputOutput.Log($"DeleteElementsHandler: deleted {ids.Count} elements.");
                    GlobalData.IdsToDelete.Clear();
                }
                catch (Exception ex)
                {
                    // The list is not cleared on failure, so the same ids are tried again the next
                    // time the event is raised.
                    if (t.HasStarted()) t.RollBack();
                    InputOutput.Log("DeleteElementsHandler: " + ex.Message);
                }
            }
        }

        public string GetName()
        {
            return "Delete Elements";
        }
    }
}
