// Stand-in for the Revit API (RevitAPI.dll), document events: not Revit. A committed transaction
// raises DocumentChanged with the ids it added, changed and deleted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone }

    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document _document;
        readonly List<ElementId> _added, _modified, _deleted;
        internal DocumentChangedEventArgs(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified, IEnumerable<ElementId> deleted)
        {
            _document = document; _added = added.ToList(); _modified = modified.ToList(); _deleted = deleted.ToList();
        }
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public UndoOperation Operation => UndoOperation.TransactionCommitted;
    }
}
