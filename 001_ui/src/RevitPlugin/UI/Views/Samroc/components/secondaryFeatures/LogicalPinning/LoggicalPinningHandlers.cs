/*
 * Collects Revit elements for logical pinning and later highlights them again. A pick starts when
 * PickHandler.Request holds a request and PickEvent is raised. Revit then runs Execute, which
 * repeats PickObject with one of the two selection filters until ESC cancels, and passes the
 * collected UniqueIds to OnCompleted. Highlighting reads HighlightHandler.ElementUniqueIds. It
 * maps each id to a host-document ElementId, falling back to the containing link instance, then
 * selects and shows those elements. Both handlers are single shared instances held by the static
 * manager, so values set on them stay between raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitPlugin.UI.Views.Samroc.components;
using Line = Autodesk.Revit.DB.Line;
using View = Autodesk.Revit.DB.View;

namespace RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning
{
    /// <summary>
    /// Holds the stored identity of one pinned element for display, plus whether it came from a
    /// linked model.
    /// </summary>
    public class LogicalPinnedElementRow
    {
        public LogicalPinnedElementRow(string elementUniqueId, long elementIntId, bool fromLinkedFile)
        {
            ElementUniqueId = elementUniqueId;
            ElementIntId = elementIntId;
            FromLinkedFile = fromLinkedFile;
        }

        public string ElementUniqueId { get; }
        public long ElementIntId { get; }
        public bool FromLinkedFile { get; }

        /// <summary>
        /// Shows the integer id when it is positive and the UniqueId otherwise; for example, an
        /// ElementIntId of 0 displays the UniqueId string.
        /// </summary>
        public string DisplayText => ElementIntId > 0 ? ElementIntId.ToString() : ElementUniqueId;

        public string CategoryTooltip
        {
            get
            {
                if (string.IsNullOrEmpty(ElementUniqueId))
                {
                    return "Unknown Category";
                }

                // Looks up the category in the shared global dictionary keyed by UniqueId; a
                // missing or whitespace-only entry falls back to the same text as an empty id.
                return Run.GlobalData.Categories.TryGetValue(ElementUniqueId, out var category) && !string.IsNullOrWhiteSpace(category)
                    ? category
                    : "Unknown Category";
            }
        }
    }

    public class LoggicalPinningPickRequest
    {
        public bool FromLinkedFile { get; set; }
        public Window HostWindow { get; set; }
        /// <summary>
        /// Receives the UniqueIds collected in one pick session, including a partial or empty list
        /// when picking ends early.
        /// </summary>
        public Action<IReadOnlyList<string>> OnCompleted { get; set; }
    }

    /// <summary>
    /// Selects elements one-by-one until the user presses ESC.
    /// The selection mode is chosen before launching:
    /// base model only, or linked model elements.
    /// </summary>
    public class LoggicalPinningPickHandler : IExternalEventHandler
    {
        public LoggicalPinningPickRequest? Request { get; set; }

        public void Execute(UIApplication app)
        {
            // Takes the request and clears it, so each request serves exactly one Execute and a
            // later raise without a new request does nothing.
            var request = Request;
            Request = null;
            if (request == null) return;

            var rows = new List<string>();

            try
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (uiDoc == null || doc == null)
                {
                    // With no active document the callback still fires with an empty list, so the
                    // caller gets a result on every path.
                    request.OnCompleted?.Invoke(rows);
                    return;
                }

                var objectType = request.FromLinkedFile ? ObjectType.LinkedElement : ObjectType.Element;
                var prompt = request.FromLinkedFile
                    ? "Select linked model elements. Press ESC to add them."
                    : "Select base model elements. Press ESC to add them.";

                ISelectionFilter selectionFilter = request.FromLinkedFile
                    ? new LoggicalPinnedLinkedElementFilter(doc)
                    : new LoggicalPinnedBaseElementFilter();

                // The loop has no normal exit; pressing ESC makes PickObject throw
                // OperationCanceledException, which is the intended way to finish.
                while (true)
                {
                    var reference = uiDoc.Selection.PickObject(objectType, selectionFilter, prompt);
                    Run.InputOutput.Log($"Picked reference: {reference?.ElementId}, {reference?.LinkedElementId}");
                    // For a linked pick, reference.ElementId is the link instance in the host
                    // document and LinkedElementId is the element inside the linked document.
                    var elem = request.FromLinkedFile
                        ? GetLinkedElement(doc, reference)
                        : doc.GetElement(reference.ElementId);

                    Run.InputOutput.Log("Picked element: " + elem?.UniqueId);

                    // Rechecks the element because GetLinkedElement can return null, and the
                    // linked filter's AllowElement accepts everything; a rejected pick is skipped
                    // without ending the session.
                    if (!LoggicalPinnedBaseElementFilter.IsSelectableModelElement(elem))
                    {
                        continue;
                    }

                    // Duplicates are not filtered, so picking the same element twice adds its
                    // UniqueId twice.
                    rows.Add(elem.UniqueId);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ESC delivers every row collected so far.
                request.OnCompleted?.Invoke(rows);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Logical pinning pick handler error: " + ex.Message);
                // Any other failure is logged and still delivers the partial list.
                request.OnCompleted?.Invoke(rows);
            }
        }

        public string GetName() => "LoggicalPinningPickHandler";

        /// <summary>
        /// Returns null when the picked host element is not a link instance or its link document is
        /// not loaded.
        /// </summary>
        private static Element? GetLinkedElement(Document doc, Reference? reference)
        {
            var link = doc.GetElement(reference.ElementId) as RevitLinkInstance;
            var linkedDoc = link?.GetLinkDocument();
            return linkedDoc?.GetElement(reference.LinkedElementId);
        }
    }

    /// <summary>
    /// Selects the stored elements in the active document and shows them.
    /// Base-model elements are used directly; linked elements are
    /// resolved to their host link instance first.
    /// </summary>
    public class LoggicalPinningHighlightHandler : IExternalEventHandler
    {
        /// <summary>
        /// Read on every Execute and never cleared, so the same list is highlighted again until it
        /// is replaced.
        /// </summary>
        public List<string> ElementUniqueIds { get; set; } = new List<string>();

        public void Execute(UIApplication app)
        {
            try
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (uiDoc == null || doc == null)
                {
                    return;
                }

                // Keep the selection visible even when the active view has this category hidden.
                TurnOnGenericModelsCategory(doc);

                // An empty result still goes to SetElementIds, which clears the current selection.
                var ids = ResolveElementIds(doc, ElementUniqueIds);
                uiDoc.Selection.SetElementIds(ids);
                if (ids.Count > 0)
                {
                    uiDoc.ShowElements(ids);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Logical pinning highlight handler error: " + ex.Message);
            }
        }

        public string GetName() => "LoggicalPinningHighlightHandler";

        private static List<ElementId> ResolveElementIds(Document doc, IEnumerable<string> uniqueIds)
        {
            // The HashSet merges duplicates, so several ids that live in the same link collapse to
            // one link instance id.
            var ids = new HashSet<ElementId>();
            foreach (var id in uniqueIds ?? Enumerable.Empty<string>())
            {
                // First try the active document — works for base-model elements
                var el = doc.GetElement(id);
                if (el != null)
                {
                    ids.Add(el.Id);
                    continue;
                }

                // Fall back to searching linked documents
                var linkInstances = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>();

                // The first loaded link whose document contains the UniqueId wins, and the search
                // stops there.
                foreach (var link in linkInstances)
                {
                    var linkedDoc = link.GetLinkDocument();
                    if (linkedDoc?.GetElement(id) != null)
                    {
                        // Selection and ShowElements only work with host-doc element IDs,
                        // so we use the link instance itself rather than the inner element.
                        ids.Add(link.Id);
                        break;
                    }
                }
            }
            return ids.ToList();
        }

        private static void TurnOnGenericModelsCategory(Document doc)
        {
            var view = doc.ActiveView;
            var category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
            // Returns without opening a transaction when there is no active view, no Generic
            // Models category, the category cannot be hidden, or it is already visible.
            if (view == null || category == null || !view.CanCategoryBeHidden(category.Id) || !view.GetCategoryHidden(category.Id))
            {
                return;
            }

            // Changing category visibility modifies the document, so it needs its own transaction
            // inside the external event's API context.
            using (var trans = new Transaction(doc, "Show Generic Models"))
            {
                trans.Start();
                view.SetCategoryHidden(category.Id, false);
                trans.Commit();
            }
        }
    }

    // ── Selection filters ──────────────────────────────────────────────────

    public class LoggicalPinnedBaseElementFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)         
        {
            // Rejects link instances so base picks stay inside the host document, and rejects
            // anything that is not a model-category instance.
            if (!IsSelectableModelElement(elem) || elem is RevitLinkInstance)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every reference is accepted; filtering for base picks happens per element in
        /// AllowElement.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)  => true;

        internal static bool IsSelectableModelElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }

            // Only instances in model categories pass; an element with no category, an
            // annotation-category element, or an ElementType such as a family type returns false.
            return element.Category.CategoryType == CategoryType.Model && element is not ElementType;
        }
    }

    public class LoggicalPinnedLinkedElementFilter : ISelectionFilter
    {
        private readonly Document _doc;
        public LoggicalPinnedLinkedElementFilter(Document doc) { _doc = doc; }

        /// <summary>
        /// Accepts every host element, because the linked element is only reachable through the
        /// reference in AllowReference.
        /// </summary>
        public bool AllowElement(Element elem) => true;

        public bool AllowReference(Reference reference, XYZ position)  
        {
            // Only references through a link instance can pass; a host-document element always
            // returns false.
            if (_doc.GetElement(reference.ElementId) is RevitLinkInstance link)
            {
                var linkedDoc = link.GetLinkDocument();
                if (linkedDoc == null)
                {
                    return false;
                }

                var linkedElement = linkedDoc.GetElement(reference.LinkedElementId);
                // Applies the same model-element rule to the element inside the linked document.
                return LoggicalPinnedBaseElementFilter.IsSelectableModelElement(linkedElement);
            }

            return false;
        }
    }

    /// <summary>
    /// Each handler is paired with the ExternalEvent created for it, so setting Request or
    /// ElementUniqueIds on these shared instances configures what the next raise of the matching
    /// event does.
    /// </summary>
    public static class LoggicalPinningExternalEventManager
    {
        public static LoggicalPinningPickHandler   PickHandler      { get; } = new LoggicalPinningPickHandler();
        public static ExternalEvent                PickEvent        { get; } = ExternalEvent.Create(PickHandler);
        public static LoggicalPinningHighlightHandler HighlightHandler { get; } = new LoggicalPinningHighlightHandler();
        public static ExternalEvent                HighlightEvent   { get; } = ExternalEvent.Create(HighlightHandler);
    }
}
