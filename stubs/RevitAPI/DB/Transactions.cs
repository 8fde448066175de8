// Stand-in for the Revit API (RevitAPI.dll), transactions and edits: not Revit. Transactions
// and groups are recorded in Document.Journal; a roll-back is recorded but undoes nothing.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Transactions and groups keep a count of open transactions on the Document. Start throws if
    /// the transaction is already running, End throws if it is not, and Dispose rolls back one that
    /// is still running. Unlike Revit, an empty name is accepted. Transaction.Commit first runs any
    /// failures preprocessor on an accessor that holds no failure messages. If the preprocessor
    /// asks for a roll-back, the transaction rolls back; otherwise it commits and the document
    /// reports its changes. The failure and resolution methods return fixed empty or default
    /// values.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public abstract class TransactionBase : IDisposable
    {
        protected readonly Document _document;
        readonly string _kind;
        TransactionStatus _status = TransactionStatus.Uninitialized;

        protected TransactionBase(Document document, string name, string kind) { _document = document; Name = name; _kind = kind; }

        public string Name { get; set; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(_kind + " '" + Name + "' has already started.");
            _document.OpenTransactions++;
            _document.Record(_kind + " '" + Name + "' started");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public virtual TransactionStatus Commit() => End(TransactionStatus.Committed, "committed");
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack, "rolled back");

        protected TransactionStatus End(TransactionStatus status, string what)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(_kind + " '" + Name + "' has not started.");
            _document.OpenTransactions--;
            _document.Record(_kind + " '" + Name + "' " + what);
            return _status = status;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    // A committed transaction runs its failures preprocessor (there are no failures here) and reports its changes
    public class Transaction : TransactionBase
    {
        FailureHandlingOptions _failureOptions = new FailureHandlingOptions();
        public Transaction(Document document) : base(document, "", "Transaction") { }
        public Transaction(Document document, string name) : base(document, name, "Transaction") { }
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
        public override TransactionStatus Commit()
        {
            if (GetStatus() == TransactionStatus.Started && _failureOptions.Preprocessor?.PreprocessFailures(new FailuresAccessor()) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            TransactionStatus status = base.Commit();
            _document.ReportChanges(Name);
            return status;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    }

    public class FailuresAccessor
    {
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>();
        public void DeleteWarning(FailureMessageAccessor failure) { }
        public void ResolveFailure(FailureMessageAccessor failure) { }
    }

    public class FailureMessageAccessor
    {
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
        public string GetDescriptionText() => "";
        public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>();
        public int GetNumberOfResolutions() => 0;
        public bool HasResolutionOfType(FailureResolutionType type) => false;
        public void SetCurrentResolutionType(FailureResolutionType type) { }
        public FailureResolutionType GetCurrentResolutionType() => FailureResolutionType.Invalid;
    }

    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document document, string name) : base(document, name, "Group") { }
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed, "assimilated");
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Element element = document.GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element " + elementId + " in the document.");
            element.MoveBy(translation);
            document.Changed(elementId);
            document.Record("Moved " + elementId + " by " + translation);
        }

        // MEP curves are copied; other elements are not
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            if (document.GetElement(elementToCopy) is not MEPCurve curve || curve.Location is not LocationCurve location)
                return new List<ElementId>();
            return new List<ElementId> { curve.CopyBetween(location.Curve.GetEndPoint(0) + translation, location.Curve.GetEndPoint(1) + translation).Id };
        }
    }
}
