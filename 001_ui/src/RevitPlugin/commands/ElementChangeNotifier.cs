using System;
using System.Collections.Generic;
using Run;
using RevitPlugin.UI.Views.Samroc.ElementEventArgs;
using RevitPlugin.UI.Views.Samroc.helpers;

namespace RevitPlugin.commands
{
    /// <summary>
    /// Tells the open panels what the Hubaroc change monitor saw in the model:
    /// which elements were created, modified or deleted, and that the model changed (for the sync).
    /// </summary>
    public static class ElementChangeNotifier
    {
        /// <summary>
        /// ModelChanged carries no element ids, only whether the change came from an undo or a
        /// redo.
        /// </summary>
        public static event EventHandler<ChangeMetaData> ModelChanged;
        public static event EventHandler<ElementCreatedEventArgs> ElementCreated;
        public static event EventHandler<ElementModifiedEventArgs> ElementModified;
        public static event EventHandler<ElementDeletedEventArgs> ElementDeleted;

        public static void RaiseCreated(List<string> elementIds)
        {
            // A null or empty list raises nothing, so subscribers only ever get at least one id.
            if (elementIds == null || elementIds.Count == 0) return;
            Raise(ElementCreated, new ElementCreatedEventArgs { ElementIds = elementIds }, nameof(ElementCreated));
        }

        public static void RaiseModified(List<string> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) return;
            Raise(ElementModified, new ElementModifiedEventArgs { ElementIds = elementIds }, nameof(ElementModified));
        }

        public static void RaiseDeleted(List<string> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) return;
            Raise(ElementDeleted, new ElementDeletedEventArgs { ElementIds = elementIds }, nameof(ElementDeleted));
        }

        public static void RaiseChanged(bool isUndo, bool isRedo)
        {
            // This raises even when both flags are false; false, false means an ordinary edit.
            Raise(ModelChanged, new ChangeMetaData { IsUndo = isUndo, IsRedo = isRedo }, nameof(ModelChanged));
        }

        // One failing subscriber must not keep the others from hearing of the change.
        private static void Raise<T>(EventHandler<T> handlers, T args, string eventName)
        {
            if (handlers == null) return;
            // Each handler is called on its own from the invocation list, so an exception in one
            // is logged and the rest still run. The sender is always null.
            foreach (EventHandler<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, args);
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"ElementChangeNotifier: a {eventName} subscriber failed: {ex.Message}");
                }
            }
        }
    }
}
