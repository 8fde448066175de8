using Autodesk.Revit.UI;
using System;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    /// <summary>
    /// External events of the Error Logs tab: focus the connected elements, open a 2D view, auto connect two elements.
    /// The events are made on first use, which the panel does from the Revit API context.
    /// </summary>
    public static class ErrorrDiagnosisEventManager
    {
        public static Run.ErrorLogFocusElementsHandler ErrorLogFocusHandler { get; private set; }
        public static ExternalEvent ErrorLogFocusEvent { get; private set; }

        public static Run.Open2DViewHandler ErrorLogOpen2DHandler { get; private set; }
        public static ExternalEvent ErrorLogOpen2DEvent { get; private set; }

        public static Run.ConnectElementsHandler ErrorLogConnectHandler { get; private set; }
        public static ExternalEvent ErrorLogConnectEvent { get; private set; }

        /// <summary>
        /// The static constructor runs on first access to any member. If ExternalEvent.Create
        /// throws here, outside API context, the type fails to initialise and every later access
        /// throws as well.
        /// </summary>
        static ErrorrDiagnosisEventManager()
        {
            ErrorLogFocusHandler = new Run.ErrorLogFocusElementsHandler();
            ErrorLogFocusEvent = ExternalEvent.Create(ErrorLogFocusHandler);

            ErrorLogOpen2DHandler = new Run.Open2DViewHandler();
            ErrorLogOpen2DEvent = ExternalEvent.Create(ErrorLogOpen2DHandler);

            ErrorLogConnectHandler = new Run.ConnectElementsHandler();
            ErrorLogConnectEvent = ExternalEvent.Create(ErrorLogConnectHandler);
        }

        /// <summary>
        /// Raises <paramref name="externalEvent"/>; true when Revit accepted the request.
        /// </summary>
        public static bool TryRaise(ExternalEvent externalEvent, string operationName, out ExternalEventRequest request)
        {
            // Denied is what callers see when there is no event or Raise throws.
            request = ExternalEventRequest.Denied;
            if (externalEvent == null)
            {
                Run.InputOutput.Log($"ErrorrDiagnosisEventManager: no external event for '{operationName}'.");
                return false;
            }

            try
            {
                request = externalEvent.Raise();
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"ErrorrDiagnosisEventManager: raising '{operationName}' failed: {ex.Message}");
                return false;
            }

            // Pending, Denied and TimedOut are logged, and only Accepted returns true.
            if (request != ExternalEventRequest.Accepted)
                Run.InputOutput.Log($"ErrorrDiagnosisEventManager: '{operationName}' was not accepted ({request}).");
            return request == ExternalEventRequest.Accepted;
        }
    }
}
