/*
 * Keeps three independent sets of element id strings, for created, modified and deleted elements.
 * Callers fill them with the Record methods, read them with the Snapshot methods and trim them
 * with the Acknowledge methods. Every member takes the one _gate lock, so recording and draining
 * can run on different threads. Snapshots are copies, and acknowledging removes only the ids
 * passed in, so an id recorded after a snapshot stays buffered until it is acknowledged itself.
 * Null sequences and blank ids are ignored throughout.
 */
using System.Collections.Generic;
using System.Linq;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public sealed class BufferedElementChangeTracker
    {
        /// <summary>
        /// A single lock is shared by all three stores, so Clear empties them as one step relative
        /// to other callers.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Each store is used as a set: only the keys matter and the value is always true, so
        /// recording an id twice keeps one entry.
        /// </summary>
        private readonly Dictionary<string, bool> _created = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _modified = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _deleted = new Dictionary<string, bool>();

        public void RecordCreated(IEnumerable<string>? elementIds)
        {
            if (elementIds == null)
            {
                return;
            }

            // The caller's sequence is enumerated while the lock is held, so a lazy sequence runs
            // its own code under the lock.
            lock (_gate)
            {
                foreach (var id in elementIds)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // Indexer assignment is used instead of Add, so a repeated id overwrites its
                    // entry rather than throwing.
                    _created[id] = true;
                }
            }
        }

        public void RecordModified(IEnumerable<string>? elementIds)
        {
            if (elementIds == null)
            {
                return;
            }

            lock (_gate)
            {
                foreach (var id in elementIds)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // An id may sit in this set and in either of the other sets at once, because
                    // no store removes ids from another.
                    _modified[id] = true;
                }
            }
        }

        public void RecordDeleted(IEnumerable<string>? elementIds)
        {
            if (elementIds == null)
            {
                return;
            }

            lock (_gate)
            {
                foreach (var id in elementIds)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    _deleted[id] = true;
                }
            }
        }

        public List<string> SnapshotCreated()
        {
            lock (_gate)
            {
                // ToList copies the keys, so later Record or Acknowledge calls do not change the
                // returned list, and it can be iterated without the lock.
                return _created.Keys.ToList();
            }
        }

        public List<string> SnapshotModified()
        {
            lock (_gate)
            {
                return _modified.Keys.ToList();
            }
        }

        public List<string> SnapshotDeleted()
        {
            lock (_gate)
            {
                return _deleted.Keys.ToList();
            }
        }

        public void AcknowledgeCreated(IEnumerable<string>? elementIds)
        {
            Acknowledge(_created, elementIds);
        }

        public void AcknowledgeModified(IEnumerable<string>? elementIds)
        {
            Acknowledge(_modified, elementIds);
        }

        public void AcknowledgeDeleted(IEnumerable<string>? elementIds)
        {
            Acknowledge(_deleted, elementIds);
        }

        /// <summary>
        /// Drops every pending id in all three stores at once, without a snapshot.
        /// </summary>
        public void Clear()
        {
            lock (_gate)
            {
                _created.Clear();
                _modified.Clear();
                _deleted.Clear();
            }
        }

        /// <summary>
        /// Shared by the three Acknowledge methods. Removing an id that is not present does
        /// nothing, so acknowledging twice or acknowledging unrecorded ids has no effect.
        /// </summary>
        private void Acknowledge(Dictionary<string, bool> store, IEnumerable<string>? elementIds)
        {
            if (elementIds == null)
            {
                return;
            }

            lock (_gate)
            {
                foreach (var id in elementIds)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    store.Remove(id);
                }
            }
        }
    }
}
