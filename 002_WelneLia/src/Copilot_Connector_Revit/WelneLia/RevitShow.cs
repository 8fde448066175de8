/*
 * Resolves each given id to an element of the active document, replaces the selection with those
 * found and zooms the view to them. The reply sorts the ids as given into shown and missing, and
 * success is true only when at least one element was found.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelmeBex
{
    // Selects and shows elements of the active model by UniqueId, like 001_ui's
    // Run.ErrorLogFocusElementsHandler; answers which were shown and which are missing.
    // Runs on Revit's API thread.
    internal static class RevitShow
    {
        public static Dictionary<string, object> Show(UIApplication app, List<string> uids)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null)
                return new Dictionary<string, object> { ["success"] = false, ["error"] = "No model is open in Revit." };
            List<ElementId> ids = new List<ElementId>();
            List<object> shown = new List<object>();
            List<object> missing = new List<object>();
            foreach (string uid in uids)
            {
                // 001_ui clash ids read "<document title>::<UniqueId>"
                string unique = uid == null ? null : uid.Contains("::") ? uid.Substring(uid.LastIndexOf("::") + 2) : uid;
                Element element = string.IsNullOrEmpty(unique) ? null : uidoc.Document.GetElement(unique);
                // Both lists keep the id as given, prefix included, so the caller can match the
                // reply to its own ids.
                if (element == null) missing.Add(uid);
                else { ids.Add(element.Id); shown.Add(uid); }
            }
            // With nothing found the selection and view are left untouched.
            if (ids.Count > 0)
            {
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(ids);
            }
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["success"] = ids.Count > 0,
                ["shown"] = shown,
                ["missing"] = missing,
            };
            if (ids.Count == 0) result["error"] = "None of the elements is in the active model.";
            return result;
        }
    }
}
