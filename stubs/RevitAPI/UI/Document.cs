// Stand-in for the Revit API (RevitAPIUI.dll), the UI document and its selection: not Revit.
// The selection and the shown elements are recorded so a run can be checked.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        // Stand-in only: the elements last shown
        public List<ElementId> Shown { get; private set; } = new List<ElementId>();

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            Shown = elementIds.ToList();
            Console.WriteLine("Show elements: " + string.Join(", ", Shown));
        }
        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        public void ShowElements(Element element) => ShowElements(element.Id);
        public void RefreshActiveView() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = elementIds.ToList();
            Console.WriteLine("Selected: " + string.Join(", ", _ids));
        }
    }
}
