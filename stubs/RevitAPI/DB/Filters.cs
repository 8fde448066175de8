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
        internal bool Passes(Element element) => Test(element) != Inverted;
        internal abstract bool Test(Element element);
        /// <summary>
        /// Dispose does nothing here, whereas a Revit API filter releases its native object when
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId _category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _category = categoryId; }
        internal override bool Test(Element element) => element.Category?.Id == _category;
    }

    // Bounding-box filters compare the element's box with the outline
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _outline;
        readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        internal override bool Test(Element element) => element.Box != null && new Outline(element.Box.Min, element.Box.Max).Intersects(_outline, _tolerance);
        public Outline GetBoundingBox() => new Outline(_outline.MinimumPoint, _outline.MaximumPoint);
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter first, ElementFilter second) : this(new List<ElementFilter> { first, second }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { _filters = filters.ToList(); }
        internal override bool Test(Element element) => _filters.Any(f => f.Passes(element));
    }
}
