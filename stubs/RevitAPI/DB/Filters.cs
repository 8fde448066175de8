// Stand-in for the Revit API (RevitAPI.dll), element filters: not Revit. A filter is a test on
// one element of the JSON-model document; collectors apply it with WherePasses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }
        public bool Inverted { get; }
        public bool PassesFilter(Element element) => Passes(element);
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && Passes(e);
        internal bool Passes(Element element) => Test(element) != Inverted;
        internal abstract bool Test(Element element);
        public void Dispose() { }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId _category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _category = categoryId; }
        public ElementId CategoryId => _category;
        internal override bool Test(Element element) => element.Category?.Id == _category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<ElementId> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : this(categories.Select(c => new ElementId(c)).ToList(), inverted) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _categories = new HashSet<ElementId>(categoryIds); }
        internal override bool Test(Element element) => element.Category != null && _categories.Contains(element.Category.Id);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { _type = type; }
        internal override bool Test(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Test(Element element) => element is ElementType;
    }

    public class ExclusionFilter : ElementFilter
    {
        readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element element) => !_ids.Contains(element.Id);
    }

    // Bounding-box filters compare the element's box with the outline
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _outline;
        readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        internal override bool Test(Element element) => element.Box != null && new Outline(element.Box.Min, element.Box.Max).Intersects(_outline, _tolerance);
        public Outline GetBoundingBox() => new Outline(_outline.MinimumPoint, _outline.MaximumPoint);
        public double Tolerance => _tolerance;
    }

    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        readonly Outline _outline;
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : base(inverted) { _outline = outline; }
        internal override bool Test(Element element) => element.Box != null && _outline.Contains(element.Box.Min, 0) && _outline.Contains(element.Box.Max, 0);
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter first, ElementFilter second) : this(new List<ElementFilter> { first, second }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { _filters = filters.ToList(); }
        internal override bool Test(Element element) => _filters.Any(f => f.Passes(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter first, ElementFilter second) : this(new List<ElementFilter> { first, second }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(false) { _filters = filters.ToList(); }
        internal override bool Test(Element element) => _filters.All(f => f.Passes(element));
    }
}
