using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Run;
using System;
using System.Collections.Generic;
using System.Linq;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    /// <summary>
    /// Deletes the shapes made to highlight linked elements (or any elements listed in
    /// <see cref="ElementsToDelete"/>) from the active document, and forgets them as highlighted shapes.
    /// </summary>
    public class DeleteHighlightedElementsHandler : IExternalEventHandler
    {
        public List<ElementId> ElementsToDelete { get; set; } = new List<ElementId>();

        public void Execute(UIApplication app)
        {
            try
            {
                Document doc = app?.ActiveUIDocument?.Document;
                List<ElementId> requested = ElementsToDelete ?? new List<ElementId>();
                // The pending list is swapped out before any work, so each request is consumed
                // once even if the deletion below throws.
                ElementsToDelete = new List<ElementId>();
                if (doc == null || requested.Count == 0)
                {
                    return;
                }

                // Null, invalid and already missing ids are dropped, and duplicates are merged,
                // before the delete.
                List<ElementId> ids = requested
                    .Where(id => id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                    .Distinct()
                    .ToList();

                if (ids.Count > 0)
                {
                    using (Transaction t = new Transaction(doc, "Delete Highlighted Elements"))
                    {
                        t.Start();
                        doc.Delete(ids);
                        t.Commit();
                    }
                }

                // Uses the requested ids, not only the deleted ones, so ids already gone from the
                // document also leave the highlighted list. The event fires even when nothing was
                // deleted.
                ExternalEvenetManager.CurrentHighlightedShapes.RemoveAll(id => requested.Contains(id));
                ExternalEvenetManager.RaiseHighlightedShapesDeleted();
                InputOutput.Log($"DeleteHighlightedElementsHandler: deleted {ids.Count} elements.");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in DeleteHighlightedElementsHandler: " + ex.Message);
            }
        }

        public string GetName()
        {
            return "Delete Highlighted Elements";
        }
    }
}
