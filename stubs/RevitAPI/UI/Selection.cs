// Stand-in for the Revit API (RevitAPIUI.dll), selection and picking: not Revit. There is no user to
// pick: a pick returns what is selected (kept), or is cancelled as when the user presses Esc.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1, LinkedElement = 5 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        List<ElementId> _ids = new List<ElementId>();
        internal Document Document;
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = elementIds.ToList();
            Console.WriteLine("Selected: " + string.Join(", ", _ids));
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt) =>
            PickObjects(objectType, filter, statusPrompt).FirstOrDefault() ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("Pick cancelled: " + statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            Console.WriteLine("Pick (" + objectType + "): " + statusPrompt);
            return _ids.Select(id => Document?.GetElement(id)).Where(e => e != null && (filter == null || filter.AllowElement(e)))
                .Select(e => new Reference(e)).Where(r => filter == null || filter.AllowReference(r, r.GlobalPoint)).ToList();
        }
    }
}
