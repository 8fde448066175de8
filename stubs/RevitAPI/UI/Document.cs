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
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection { Document = document }; }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public UIApplication Application { get; internal set; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public IList<UIView> GetOpenUIViews() => new List<UIView> { new UIView(Document.ActiveView) };

        // Stand-in only: the elements last shown
        public List<ElementId> Shown { get; private set; } = new List<ElementId>();

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            Shown = elementIds.ToList();
            Console.WriteLine("Show elements: " + string.Join(", ", Shown));
        }
    }

    public class UIView
    {
        readonly View _view;
        internal UIView(View view) { _view = view; }
        public ElementId ViewId => _view.Id;
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
    }
}
