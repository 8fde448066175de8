/*
 * Holds a process-wide cached list of deleted-element error log rows that should be shown. The
 * list is rebuilt from the configuration manager's rows and filtered against the open model and
 * the shared ElementDsu. Refresh and RefreshAndPublish build the list, store a copy under Gate
 * and, when asked, log and raise ErrorLogUpdated with another copy. ReplaceVisibleEntries and
 * Clear set the cache directly. Every read and every event payload is a fresh copy, so callers and
 * subscribers cannot change the cached rows or each other's lists.
 */
using Autodesk.Revit.DB;
using DataStructure.Dsu;
using RevitPlugin.UI.Views.Samroc.models;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public sealed class ErrorLogUpdatedEventArgs : EventArgs
    {
        public ErrorLogUpdatedEventArgs(IReadOnlyList<DeletedElementErrorLogEntry> entries)
        {
            // A null list becomes an empty array, so subscribers can read Entries without a null
            // check.
            Entries = entries ?? Array.Empty<DeletedElementErrorLogEntry>();
        }

        public IReadOnlyList<DeletedElementErrorLogEntry> Entries { get; }
    }

    public static class ErrorLogStore
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// The list is replaced as a whole rather than mutated, and it is only ever reassigned
        /// under Gate.
        /// </summary>
        private static List<DeletedElementErrorLogEntry> _visibleEntries = new List<DeletedElementErrorLogEntry>();

        /// <summary>
        /// The event is raised outside the lock with a null sender, and handlers run on the thread
        /// that called Clear, ReplaceVisibleEntries or Refresh.
        /// </summary>
        public static event EventHandler<ErrorLogUpdatedEventArgs>? ErrorLogUpdated;

        public static List<DeletedElementErrorLogEntry> GetVisibleEntries()
        {
            lock (Gate)
            {
                return CloneEntries(_visibleEntries);
            }
        }

        public static int GetUnresolvedCount()
        {
            lock (Gate)
            {
                // Null rows are skipped. For example, entries with IsResolved false, true and
                // false give 2.
                return _visibleEntries.Count(e => e != null && !e.IsResolved);
            }
        }

        /// <summary>
        /// Does not raise the event by default; pass true to tell subscribers the list is now
        /// empty.
        /// </summary>
        public static void Clear(bool raiseEvent = false)
        {
            lock (Gate)
            {
                _visibleEntries = new List<DeletedElementErrorLogEntry>();
            }

            if (raiseEvent)
            {
                RaiseUpdated(Array.Empty<DeletedElementErrorLogEntry>());
            }
        }

        public static void ReplaceVisibleEntries(IEnumerable<DeletedElementErrorLogEntry>? entries, bool raiseEvent = true)
        {
            // Cloning happens before the lock is taken, so the caller's sequence is enumerated
            // outside it.
            var cloned = CloneEntries(entries);
            lock (Gate)
            {
                _visibleEntries = cloned;
            }

            if (raiseEvent)
            {
                Run.InputOutput.Log($"ErrorLogStore: replaced visible entries. unresolved={cloned.Count(e => e != null && !e.IsResolved)}");
                // The cached list itself is not handed to subscribers; they get a separate copy.
                RaiseUpdated(CloneEntries(cloned));
            }
        }

        public static List<DeletedElementErrorLogEntry> Refresh(Document? doc, bool reloadFromDisk, bool raiseEvent)
        {
            // Built outside the lock, because building may reload the configuration and query the
            // model.
            var visibleEntries = BuildVisibleEntries(doc, reloadFromDisk);
            lock (Gate)
            {
                _visibleEntries = CloneEntries(visibleEntries);
            }

            if (raiseEvent)
            {
                Run.InputOutput.Log($"ErrorLogStore: published {visibleEntries.Count} visible error log entries.");
                RaiseUpdated(CloneEntries(visibleEntries));
            }

            // The caller gets the built list itself, which is separate from both the cached copy
            // and the event copy.
            return visibleEntries;
        }

        public static List<DeletedElementErrorLogEntry> RefreshAndPublish(Document? doc, bool reloadFromDisk = false)
        {
            return Refresh(doc, reloadFromDisk, raiseEvent: true);
        }

        public static List<DeletedElementErrorLogEntry> BuildVisibleEntries(Document? doc, bool reloadFromDisk)
        {
            var results = new List<DeletedElementErrorLogEntry>();
            // Without a loaded configuration the result is empty and nothing is read from disk.
            var cfg = Run.GlobalData.configManager;
            if (cfg == null || !cfg.HasConfiguration)
            {
                return results;
            }

            // Reloads only when asked and only when a configuration file path is set and the file
            // exists; otherwise the rows already in memory are used.
            if (reloadFromDisk &&
                !string.IsNullOrEmpty(cfg.ConfigurationFilePath) &&
                File.Exists(cfg.ConfigurationFilePath))
            {
                cfg.ReloadFromDisk();
            }

            var rows = cfg.GetDeletedElementErrorLogRows();
            foreach (var row in rows ?? Enumerable.Empty<DeletedElementErrorLogEntry>())
            {
                if (!IsVisibleErrorLogRow(row, doc))
                {
                    continue;
                }

                // Visible rows are copied, so the configuration manager's own row objects are
                // never shared.
                results.Add(CloneEntry(row));
            }

            return results;
        }

        public static bool IsVisibleErrorLogRow(DeletedElementErrorLogEntry? row, Document? doc)
        {
            // A row needs at least two connected elements, because the checks below read indexes 0
            // and 1. A null row, a null list or a list with fewer entries is hidden.
            if (row?.ConnectedElements == null || row.ConnectedElements.Count < 2)
            {
                return false;
            }

            // Skip rows whose referenced elements have been deleted in the model.
            if (doc != null)
            {
                // Each non-blank connected id is looked up with Document.GetElement(string), and
                // one unresolved id hides the row. Blank ids are skipped, and without a document
                // this whole check is skipped.
                foreach (var elementId in row.ConnectedElements)
                {
                    if (string.IsNullOrWhiteSpace(elementId))
                    {
                        continue;
                    }

                    if (doc.GetElement(elementId) == null)
                    {
                        return false;
                    }
                }
            }

            try
            {
                var dsu = Run.GlobalData.ElementDsu;
                // The row is hidden if the shared DSU reports its first two connected elements as
                // connected. A null DSU skips both DSU checks.
                if (dsu != null && dsu.Connected(row.ConnectedElements[0], row.ConnectedElements[1]))
                {
                    return false;
                }

                if (dsu != null)
                {
                    // The row is also hidden when the deleted element is reported connected to
                    // either of the first two connected elements.
                    if (dsu.Connected(row.DeletedElement, row.ConnectedElements[0]) ||
                        dsu.Connected(row.DeletedElement, row.ConnectedElements[1]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing DSU lookup is logged and the row stays visible, so an error shows the
                // row rather than hiding it.
                Run.InputOutput.Log($"DSU check failed for element {row.ElementId}: {ex.Message}");
            }

            return true;
        }

        private static void RaiseUpdated(IReadOnlyList<DeletedElementErrorLogEntry> entries)
        {
            ErrorLogUpdated?.Invoke(null, new ErrorLogUpdatedEventArgs(entries));
        }

        private static List<DeletedElementErrorLogEntry> CloneEntries(IEnumerable<DeletedElementErrorLogEntry>? rows)
        {
            // Null rows are dropped, so the result can be shorter than the input.
            return (rows ?? Enumerable.Empty<DeletedElementErrorLogEntry>())
                .Select(CloneEntry)
                .Where(r => r != null)
                .ToList();
        }

        private static DeletedElementErrorLogEntry? CloneEntry(DeletedElementErrorLogEntry? row)
        {
            if (row == null)
            {
                return null;
            }

            // The connected list is copied and a null one becomes empty, so edits to the copy's
            // list never reach the source row.
            return new DeletedElementErrorLogEntry
            {
                DeletedElement = row.DeletedElement,
                ConnectedElements = row.ConnectedElements != null
                    ? new List<string>(row.ConnectedElements)
                    : new List<string>(),
                Category = row.Category,
                ElementId = row.ElementId,
                IsResolved = row.IsResolved
            };
        }
    }
}
