/*
 * Keeps one handler and one ExternalEvent for each Revit operation, plus a shared list of
 * highlighted element ids and a notification for when they are deleted. UI code sets the inputs on
 * a handler, then raises the paired event so that Revit later runs that handler's Execute inside
 * its API context. All pairs are created together by the static constructor, which runs on the
 * first access to any member of this class.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.commands;
using System;
using System.Collections.Generic;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    public static class ExternalEvenetManager
    {
        /// <summary>
        /// Getter-only, so the list object is never replaced; callers share and change its
        /// contents.
        /// </summary>
        public static List<Autodesk.Revit.DB.ElementId> CurrentHighlightedShapes { get; } = new List<Autodesk.Revit.DB.ElementId>();

        public static event Action OnHighlightedShapesDeleted;

        /// <summary>
        /// Calls every subscriber synchronously on the caller's thread, and does nothing when there
        /// are no subscribers.
        /// </summary>
        public static void RaiseHighlightedShapesDeleted()
        {
            OnHighlightedShapesDeleted?.Invoke();
        }
        
        /// <summary>
        /// Only this class can assign these properties, so each handler instance stays tied to the
        /// event created for it.
        /// </summary>
        public static NavigateToClashHandler NavigateHandler { get; private set; }
        public static ExternalEvent NavigateEvent { get; private set; }

        public static GetRevitElementHandler revitelementhandler { get; private set; }
        public static ExternalEvent revitelementevent { get; private set; }

        public static DeleteHighlightedElementsHandler DeleteHighlightedElementHandler { get; private set; }
        public static ExternalEvent DeleteHighlightedElementsEvent { get; private set; }

        public static MeldalorBending MeldalorBendingHandler { get; private set; }
        public static ExternalEvent MeldalorBendingEvent { get; private set; }

        public static MeldalorMovement MeldalorMovementHandler { get; private set; }
        public static ExternalEvent MeldalorMovementEvent { get; private set; }

        public static GetRevitSelectionHandler GetRevitSelectionHandler { get; private set; }
        public static ExternalEvent GetRevitSelectionEvent { get; private set; }

        public static SelectRevitElementsHandler SelectElementsHandler { get; private set; }
        public static ExternalEvent SelectElementsEvent { get; private set; }

        /// <summary>
        /// ExternalEvent.Create binds each event to the handler instance created just before it.
        /// </summary>
        static ExternalEvenetManager()
        {
            // Initialize internal handler and external event
            revitelementhandler = new GetRevitElementHandler();
            revitelementevent = ExternalEvent.Create(revitelementhandler);

            NavigateHandler = new NavigateToClashHandler();
            NavigateEvent = ExternalEvent.Create(NavigateHandler);

            DeleteHighlightedElementHandler = new DeleteHighlightedElementsHandler();
            DeleteHighlightedElementsEvent = ExternalEvent.Create(DeleteHighlightedElementHandler);

            MeldalorBendingHandler = new MeldalorBending();
            MeldalorBendingEvent = ExternalEvent.Create(MeldalorBendingHandler);

            MeldalorMovementHandler = new MeldalorMovement();
            MeldalorMovementEvent = ExternalEvent.Create(MeldalorMovementHandler);

            GetRevitSelectionHandler = new GetRevitSelectionHandler();
            GetRevitSelectionEvent = ExternalEvent.Create(GetRevitSelectionHandler);

            SelectElementsHandler = new SelectRevitElementsHandler();
            SelectElementsEvent = ExternalEvent.Create(SelectElementsHandler);
        }
    }
}
