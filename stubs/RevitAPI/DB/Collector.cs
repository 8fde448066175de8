// Stand-in for the Revit API (RevitAPI.dll), element collectors: not Revit. A collector
// filters the document's elements in the order the model file lists them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) { _elements = document.Elements; }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _elements = document.Elements.Where(e => elementIds.Contains(e.Id));
        }

        FilteredElementCollector Where(Func<Element, bool> keep) { _elements = _elements.Where(keep).ToList(); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector OfCategory(BuiltInCategory category, bool inverted) => Where(e => (e.Category?.BuiltInCategory == category) != inverted);
        public FilteredElementCollector UnionWith(FilteredElementCollector other) { _elements = _elements.Union(other._elements).ToList(); return this; }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other) { _elements = _elements.Intersect(other._elements).ToList(); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Where(e => !ids.Contains(e.Id));

        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _elements.Count();

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
