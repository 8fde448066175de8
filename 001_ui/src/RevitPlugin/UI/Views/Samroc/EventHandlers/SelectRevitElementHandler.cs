/*
 * Replaces the current Revit selection with the elements whose ids are listed in ElementIntIds.
 * Callers fill the list and then raise SelectElementsEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    public class SelectRevitElementsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each long is wrapped in an ElementId, so an empty list sets an empty selection.
        /// </summary>
        public List<long> ElementIntIds { get; set; } = new List<long>();

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;

                List<Autodesk.Revit.DB.ElementId> elementIds = ElementIntIds
                    .Select(id => new Autodesk.Revit.DB.ElementId(id))
                    .ToList();

                uidoc.Selection.SetElementIds(elementIds);
                Run.InputOutput.Log($"SelectRevitElementsHandler: selected {elementIds.Count} elements");
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error in SelectRevitElementsHandler: " + ex.Message);
            }
        }

        public string GetName()
        {
            return "SelectRevitElements";
        }
    }
}
