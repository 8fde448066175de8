/*
 * Tracks changes to a Revit document and collects them, by unique id, into added, modified and
 * deleted sets on HubarocUpdationDto. HubarocChangeMonitor keeps reference-counted subscriptions
 * to DocumentChanged and Idling; each change event updates the sets under two locks and raises
 * per-kind notifications, then a combined change notification. ChangeNotificationSuppressor can
 * hold that combined notification back while a suspension token is open, and the last disposed
 * token raises it once. Unsubscribing is deferred to the next Idling tick, which also clears
 * highlight shapes when the selection is empty. Debouncer delays an async action, and each new
 * call cancels the token of the call before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Run;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin.UI.Views.Samroc.EventHandlers;

namespace RevitPlugin.commands
{
    internal static class HubarocChangeMonitor
    {
        /// <summary>
        /// _gate guards _uiApp, _refCount and _pendingUnsubscribe, which Attach, RequestDetach and
        /// OnIdling all read and write.
        /// </summary>
        private static readonly object _gate = new object();
        private static int _refCount = 0;
        /// <summary>
        /// The handlers are kept as readonly delegate fields so the same instances are added and
        /// later removed; a removal only matches a delegate equal to the one that was added.
        /// </summary>
        private static readonly EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> _handler = OnDocumentChanged;
        /// <summary>
        /// True from the moment the count reaches zero until the next Idling tick either
        /// unsubscribes or finds the count raised again.
        /// </summary>
        private static bool _pendingUnsubscribe = false;
        private static UIApplication? _uiApp;
        private static readonly EventHandler<IdlingEventArgs> _idlingHandler = OnIdling;

        public static void Attach(UIApplication uiApp)
        {
            lock (_gate)
            {
                // Only the first UIApplication passed in is kept, and later calls reuse it.
                if (_uiApp == null)
                {
                    _uiApp = uiApp;
                }

                // If a detach is pending, the handlers are still attached, so clearing the flag
                // cancels that detach rather than subscribing twice. For example, Attach
                // subscribes (count 1), RequestDetach sets pending (count 0), and Attach before
                // Idling clears pending without subscribing (count 1).
                if (_refCount == 0 && !_pendingUnsubscribe)
                {
                    _uiApp.Application.DocumentChanged += _handler;
                    _uiApp.Idling += _idlingHandler;
                    InputOutput.Log("HubarocChangeMonitor attached (DocumentChanged + Idling subscribed).");
                }
                _pendingUnsubscribe = false;
                _refCount++;
            }
        }

        /// <summary>
        /// Request detaching; if ref count reaches zero, unsubscribe will occur on next UI Idling.
        /// </summary>
        public static void RequestDetach()
        {
            lock (_gate)
            {
                if (_uiApp == null) return;
                // These guards make calls without a matching Attach, or calls made before any
                // Attach, do nothing, so the count never goes negative.
                if (_refCount <= 0) return;

                _refCount--;
                if (_refCount == 0)
                {
                    // Only the move to zero sets the flag; an Attach before the next Idling tick
                    // can still cancel it.
                    _pendingUnsubscribe = true;
                    InputOutput.Log("HubarocChangeMonitor pending detach (will unsubscribe on Idling).");
                }
            }
        }

        private static void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            try
            {
                // A change event has one operation, so at most one of these flags ends up true.
                bool isUndo = false;
                bool isRedo = false;
                

                if(e.Operation == Autodesk.Revit.DB.Events.UndoOperation.TransactionUndone)
                {
                    InputOutput.Log($"Takopi: Undo operation detected");
                    isUndo = true;
                }
                if (e.Operation == Autodesk.Revit.DB.Events.UndoOperation.TransactionRedone)
                {
                    InputOutput.Log($"Takopi: Redo operation detected");
                    isRedo = true;
                }


                Document doc = e.GetDocument();
                var added = e.GetAddedElementIds();
                var modified = e.GetModifiedElementIds();
                var deleted = e.GetDeletedElementIds();

                InputOutput.Log($"OnDocumentChanged start. operation={e.Operation}, added={added.Count}, modified={modified.Count}, deleted={deleted.Count}, isUndo={isUndo}, isRedo={isRedo}");

                // Hash sets let the modified loop skip ids that this same event added or deleted
                // without scanning the lists.
                var deletedSet = new HashSet<ElementId>(deleted);
                var addedSet = new HashSet<ElementId>(added);
                // Both locks are taken in this order, global data first; other code taking them in
                // the opposite order could deadlock.
                lock (GlobalData.Gate)
                {
                    lock (HubarocUpdationDto.Gate)
                    {
                        if (deleted.Count > 0)
                        {
                            // A deleted element can no longer be read, so its uid comes from
                            // BaseFileDeConversion, which maps element id values to uids. Ids with
                            // no entry are skipped, and a deletion takes the uid out of the added
                            // and modified sets.
                            foreach (var id in deleted)
                            {
                                try
                                {
                                    // This lookup only serves the warning; its result does not
                                    // affect how the id is classified.
                                    Element? elem = doc.GetElement(id);
                                    if (elem != null)
                                    {
                                        InputOutput.Warn($"Element {elem.UniqueId} {elem.Id.GetIdValue()} is marked as deleted but still in document");
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore errors while opening element
                                }

                                if (!GlobalData.BaseFileDeConversion.ContainsKey(id.GetIdValue()))
                                {
                                    InputOutput.Log($"Element not found in base file de conversion: {id.GetIdValue()}");
                                    continue;
                                }
                                var uid = GlobalData.BaseFileDeConversion[id.GetIdValue()];
                                HubarocUpdationDto.DeletedUids.Add(uid);
                                HubarocUpdationDto.AddedUids.Remove(uid);
                                HubarocUpdationDto.ModifiedUids.Remove(uid);
                            }
                        }

                        if (added.Count > 0)
                        {
                            // An added element counts only if it has a category, lies inside the
                            // global section box and has a tracked category. Its id-to-uid entry
                            // is recorded so that a later deletion can be resolved. An element
                            // deleted and then restored by undo therefore ends up only in
                            // AddedUids.
                            foreach (var id in added)
                            {
                                Element? elem = null;
                                // An id that fails to resolve is skipped without logging.
                                try { elem = doc.GetElement(id); } catch { continue; }
                                if (elem?.Category != null)
                                {
                                    // Get outside of section box elements
                                    bool isOutsideSectionBox = HubarocHelpers.IsElementOutsideGlobalSectionBox(elem);
                                    if (isOutsideSectionBox)
                                    {
                                        InputOutput.Warn($"Element {elem.UniqueId} is outside section box so discarding it from HubarocUpdationDto");
                                        continue;
                                    }
                                    // The category id value is cast to BuiltInCategory so it can
                                    // be tested against the tracked set.
                                    int value = (int)elem.Category.Id.GetIdValue();
                                    BuiltInCategory builtInCategory = (BuiltInCategory)value;
                                    if (RelevantCategories.TrackedCategories.Contains(builtInCategory))
                                    {
                                        GlobalData.BaseFileDeConversion[elem.Id.GetIdValue()] = elem.UniqueId;
                                        GlobalData.BaseModelElements.Add(elem.UniqueId);
                                        HubarocUpdationDto.DeletedUids.Remove(elem.UniqueId);
                                        HubarocUpdationDto.ModifiedUids.Remove(elem.UniqueId);
                                        HubarocUpdationDto.AddedUids.Add(elem.UniqueId);
                                    }
                                }
                            }
                        }


                        if (modified.Count > 0)
                        {
                            foreach (var id in modified)
                            {
                                // If element is in deleted OR added, skip it
                                if (deletedSet.Contains(id) || addedSet.Contains(id))
                                    continue;

                                Element? elem = null;
                                try
                                {
                                    elem = doc.GetElement(id);
                                }
                                catch (Exception ex)
                                {
                                    InputOutput.Log($"Failed to resolve modified element {id.GetIdValue()}: {ex.Message}");
                                    continue;
                                }

                                if (elem?.Category == null)
                                {
                                    InputOutput.Log($"Skipping modified element {id.GetIdValue()}: element or category is null.");
                                    continue;
                                }

                                // Get outside of section box elements
                                bool isOutsideSectionBox = HubarocHelpers.IsElementOutsideGlobalSectionBox(elem);
                                if (isOutsideSectionBox)
                                {
                                    InputOutput.Warn($"Element {elem.UniqueId} is outside section box so discarding it from HubarocUpdationDto");
                                    continue;
                                }
                                var builtInCategory = (BuiltInCategory)elem.Category.Id.GetIdValue();
                                if (RelevantCategories.TrackedCategories.Contains(builtInCategory))
                                {
                                    GlobalData.BaseFileDeConversion[elem.Id.GetIdValue()] = elem.UniqueId;
                                    GlobalData.BaseModelElements.Add(elem.UniqueId);
                                    // Make sure added/deleted have precedence / no dupes
                                    HubarocUpdationDto.AddedUids.Remove(elem.UniqueId);
                                    HubarocUpdationDto.DeletedUids.Remove(elem.UniqueId);
                                    // A tracked element with no entry in GlobalData.Coordinates is
                                    // reported as added, not modified.
                                    if (!GlobalData.Coordinates.ContainsKey(elem.UniqueId))
                                    {
                                        InputOutput.Warn($"Element {elem.UniqueId} {elem.Id.GetIdValue()} is not in coordinates so adding it to AddedUids");
                                        HubarocUpdationDto.AddedUids.Add(elem.UniqueId);
                                    }
                                    else
                                    {
                                        HubarocUpdationDto.ModifiedUids.Add(elem.UniqueId);
                                    }
                                }
                            }
                        }
                        // The per-kind events get copies of the whole accumulated sets, not just
                        // the ids from this event.
                        ElementChangeNotifier.RaiseCreated(HubarocUpdationDto.AddedUids.ToList());
                        ElementChangeNotifier.RaiseModified(HubarocUpdationDto.ModifiedUids.ToList());
                        ElementChangeNotifier.RaiseDeleted(HubarocUpdationDto.DeletedUids.ToList());

                        // Print HubarocUpdationDto
                        InputOutput.Log($"Added Uids: {HubarocUpdationDto.AddedUids.ToList().Count}");
                        InputOutput.Log($"Modified Uids: {HubarocUpdationDto.ModifiedUids.ToList().Count}");
                        InputOutput.Log($"Deleted Uids: {HubarocUpdationDto.DeletedUids.ToList().Count}");

                        // SetUndoRedo runs before the suppression check, so a deferred raise still
                        // has the undo and redo flags of the changes it covers.
                        if (HubarocUpdationDto.AddedUids.Count > 0 || HubarocUpdationDto.ModifiedUids.Count > 0 || HubarocUpdationDto.DeletedUids.Count > 0)
                        {
                            ChangeNotificationSuppressor.SetUndoRedo(isUndo, isRedo);
                            if (!ChangeNotificationSuppressor.IsSuppressed)
                            {
                                InputOutput.Log("Raising changed event");
                                ElementChangeNotifier.RaiseChanged(isUndo,isRedo);
                            }
                            else
                            {
                                // Mark that we have pending changes to notify after suppression ends
                                ChangeNotificationSuppressor.MarkPendingChanges();
                                InputOutput.Log("Change notification suppressed - marked as pending");
                            }
                            // Returning here skips the log line below, which is written only when
                            // all three sets are empty.
                            return;
                        }
                        InputOutput.Log($"Skipping RaiseChanged because tracked uid sets are empty. isUndo={isUndo}, isRedo={isRedo}");
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure in processing does not leave
                // this handler.
                InputOutput.Log("Error in OnDocumentChanged: " + ex.Message);
                InputOutput.Log("Error in OnDocumentChanged: " + ex.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Runs on each Idling tick. When nothing is selected but highlight shapes exist, it hands
        /// the ids of those shapes to the delete handler and raises its external event, and the
        /// deletion runs when that event is processed.
        /// </summary>
        private static void ClearHighlightsWhenSelectionIsEmpty()
        {
            try
            {
                UIDocument? uidoc = _uiApp?.ActiveUIDocument;
                if (uidoc == null)
                {
                    return;
                }

                var selectedIds = uidoc.Selection?.GetElementIds();
                // A null id collection from the selection counts as empty.
                if ((selectedIds != null && selectedIds.Count > 0) || ExternalEvenetManager.CurrentHighlightedShapes.Count == 0)
                {
                    return;
                }

                InputOutput.Log("Empty selection detected - queuing deletion of highlighted DirectShapes.");

                // The ids are copied before Clear, so the handler gets its own list and clearing
                // the shared list does not empty it.
                var highlighted = new List<ElementId>(ExternalEvenetManager.CurrentHighlightedShapes);
                ExternalEvenetManager.CurrentHighlightedShapes.Clear();
                ExternalEvenetManager.DeleteHighlightedElementHandler.ElementsToDelete = highlighted;
                ExternalEvenetManager.DeleteHighlightedElementsEvent.Raise();
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error while checking selection on Idling: " + ex.Message);
            }
        }

        /// <summary>
        /// The highlight check runs on every tick, even when no detach is pending.
        /// </summary>
        private static void OnIdling(object? sender, IdlingEventArgs e)
        {
            ClearHighlightsWhenSelectionIsEmpty();

            lock (_gate)
            {
                // If nothing pending, exit quickly
                if (_uiApp == null) return;
                if (!_pendingUnsubscribe) return;
                // The count is checked again because an Attach after RequestDetach may have raised
                // it.
                if (_refCount != 0) return;

                _pendingUnsubscribe = false;
                // Both handlers are removed here, including the Idling handler that is running
                // now.
                _uiApp.Application.DocumentChanged -= _handler;
                _uiApp.Idling -= _idlingHandler;
                InputOutput.Log("HubarocChangeMonitor detached (DocumentChanged + Idling unsubscribed).");
            }
        }
    }

    /// <summary>
    /// Each DebounceAsync call cancels the previous call's token, so an action runs only if no
    /// newer call arrives within delayMs. Calls at 0 ms and 100 ms with a 300 ms delay: the first
    /// delay is cancelled at 100 ms and the second action runs at about 400 ms.
    /// </summary>
    public sealed class Debouncer : IDisposable
    {
        private CancellationTokenSource _cts;
        private readonly object _lock = new object();

        public Debouncer()
        {
            _cts = new CancellationTokenSource();
        }

        public async Task DebounceAsync(Func<CancellationToken, Task> action, int delayMs)
        {
            CancellationTokenSource currentCts;

            lock (_lock)
            {
                // Swapping the source under the lock means two calls at the same moment cannot
                // both keep a live token.
                _cts.Cancel();
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                // The local copy keeps this call on its own token after a later call replaces
                // _cts.
                currentCts = _cts;
            }

            try
            {
                await Task.Delay(delayMs, currentCts.Token);
                InputOutput.Log($"Debouncer executing action after {delayMs}ms delay.");
                // The action gets the token, so a newer call can cancel it while it runs; whether
                // it stops depends on the action checking the token.
                await action(currentCts.Token);
            }
            catch (TaskCanceledException)
            {
                InputOutput.Log("Debouncer canceled before action execution (TaskCanceledException).");
            }
            catch (OperationCanceledException)
            {
                InputOutput.Log("Debouncer action observed cancellation (OperationCanceledException).");
            }
        }

        public void Cancel()
        {
            lock (_lock)
            {
                // The source is cancelled but not replaced; the next DebounceAsync call disposes
                // it and creates a new one.
                _cts.Cancel();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _cts.Cancel();
                _cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds back combined change notifications while nested suspensions are open. Depth counts
    /// open tokens; changes seen while the depth is above zero are marked pending and raised once
    /// when the depth returns to zero.
    /// </summary>
    public static class ChangeNotificationSuppressor
    {
        private sealed class SuppressorToken : IDisposable
        {
            /// <summary>
            /// The flag means a token disposed more than once lowers the depth only once.
            /// </summary>
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                lock (_lock)
                {
                    if (_suppressDepth > 0)
                    {
                        _suppressDepth--;
                        InputOutput.Log($"ChangeNotificationSuppressor.Dispose() called. Depth now: {_suppressDepth}");
                    }

                    // If suppression ended and there were pending changes, trigger the notification
                    if (_suppressDepth == 0 && _hasPendingChanges)
                    {
                        // The pending flag is cleared before raising, so an exception is logged
                        // and not retried; in that case the undo and redo flags stay set because
                        // their reset is skipped.
                        _hasPendingChanges = false;
                        InputOutput.Log("Suppression ended with pending changes - auto-triggering RaiseChanged");
                        try
                        {
                            InputOutput.Log("Raising changed event");

                            // RaiseChanged runs while _lock is held; on the same thread, lock
                            // re-entry lets handlers call IsSuppressed or Suspend.
                            ElementChangeNotifier.RaiseChanged(_isUndo, _isRedo);
                            _isUndo = false;
                            _isRedo = false;
                        }
                        catch (Exception ex)
                        {
                            InputOutput.Log("Error auto-triggering RaiseChanged: " + ex.Message);
                            InputOutput.Log("Stack trace: " + ex.StackTrace);
                        }
                    }
                }
            }
        }
        
        private static int _suppressDepth = 0;
        private static bool _hasPendingChanges = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// These flags carry the undo and redo state of deferred changes to the raise in
        /// SuppressorToken.Dispose.
        /// </summary>
        public static bool _isUndo = false;
        public static bool _isRedo = false;

        public static bool IsSuppressed
        {
            get
            {
                lock (_lock)
                {
                    return _suppressDepth > 0;
                }
            }
        }

        /// <summary>
        /// Mark that there are pending changes that should be processed after suppression ends.
        /// </summary>
        public static void MarkPendingChanges()
        {
            lock (_lock)
            {
                _hasPendingChanges = true;
                // Marking changes as pending also sets GlobalData.SyncingWithBackendFlag.
                GlobalData.SyncingWithBackendFlag = true;
            }
        }

        /// <summary>
        /// With nested calls, the depth goes 1 then 2; the first dispose brings it to 1 with no
        /// raise, and the second brings it to 0 and raises if changes are pending.
        /// </summary>
        public static IDisposable Suspend()
        {
            lock (_lock)
            {
                _suppressDepth++;
                InputOutput.Log($"ChangeNotificationSuppressor.Suspend() called. Depth now: {_suppressDepth}");
                return new SuppressorToken();
            }
        }

        /// <summary>
        /// With nothing pending, the flags are overwritten; while changes are pending, they are
        /// ORed, so an undo deferred earlier stays reported after a later normal edit.
        /// OnDocumentChanged calls this before MarkPendingChanges, so the first deferred change
        /// overwrites the flags.
        /// </summary>
        internal static void SetUndoRedo(bool isUndo, bool isRedo)
        {
            if (!_hasPendingChanges)
            {
                _isUndo = isUndo;
                _isRedo = isRedo;
                return;
            }
            _isUndo |= isUndo;
            _isRedo |= isRedo;
        }
    }
}
