/*
 * Holds plain records for picked and resolved elements, plus two ISelectionFilter implementations
 * that limit picking to pipes, ducts and cable trays. One checks elements in the host document;
 * the other follows the reference through a link instance and checks the element inside the linked
 * model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Windows.Controls;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// Stores a picked grouping element before SAMROC element data is finalized.
    /// </summary>
    public class PickedGroupingElement
    {
        public string UniqueId { get; set; }
        public string Category { get; set; }
        public string LinkedFileName { get; set; }
        public long ElementIdInteger { get; set; }
    }

    /// <summary>
    /// Resolved element from a selection reference, with optional link context.
    /// </summary>
    public class ResolvedGroupedElement
    {
        public Element Element { get; set; }
        public Document SourceDocument { get; set; }
        public RevitLinkInstance LinkInstance { get; set; }
    }

    // Simple Revit selection filters used by WizardStep3 element picking.
    public class BaseMEPElementFilter : ISelectionFilter
    {
        /// <summary>
        /// Category ids are compared as long values obtained through Run.ElementIdHelper; null
        /// elements and elements with no category are rejected.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem == null || elem.Category == null) return false;

            long categoryId = Run.ElementIdHelper.GetIdValue(elem.Category.Id);
            return categoryId == (long)BuiltInCategory.OST_PipeCurves ||
                   categoryId == (long)BuiltInCategory.OST_DuctCurves ||
                   categoryId == (long)BuiltInCategory.OST_CableTray;
        }

        /// <summary>
        /// Always true, so AllowElement above is the only check for host-document picks.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => true;
    }

    public class LinkedMEPElementFilter : ISelectionFilter
    {
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly Document _doc;

        public LinkedMEPElementFilter(Autodesk.Revit.UI.UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
        }

        public bool AllowElement(Element elem)
        {
            // Accepts every element so that the decision for linked picks is made in
            // AllowReference.
            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // For a linked pick, reference.ElementId names the RevitLinkInstance in the host and
            // LinkedElementId names the element inside the link; a reference that is not a link
            // instance fails the cast and is rejected.
            RevitLinkInstance linkInstance = _doc.GetElement(reference.ElementId) as RevitLinkInstance;
            if (linkInstance == null) return false;

            Document linkDoc = linkInstance.GetLinkDocument();
            // GetLinkDocument returns null when the link is not loaded, so such picks are refused.
            if (linkDoc == null) return false;

            Element element = linkDoc.GetElement(reference.LinkedElementId);
            if (element == null || element.Category == null) return false;

            long categoryId = Run.ElementIdHelper.GetIdValue(element.Category.Id);
            return categoryId == (long)BuiltInCategory.OST_PipeCurves ||
                   categoryId == (long)BuiltInCategory.OST_DuctCurves ||
                   categoryId == (long)BuiltInCategory.OST_CableTray;
        }
    }
}
