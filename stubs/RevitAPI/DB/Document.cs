// Stand-in for the Revit API (RevitAPI.dll), the document: not Revit. It holds the elements
// read from a JSON model file (ModelFile.cs) and a journal of what the add-ins did to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        readonly List<Element> _elements = new List<Element>();
        readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        internal int OpenTransactions;
        readonly List<ElementId> _added = new List<ElementId>(), _modified = new List<ElementId>(), _deleted = new List<ElementId>();

        internal Document(string title, string pathName)
        {
            Title = title; PathName = pathName;
            Create = new Creation.Document(this);
            ActiveView = new View3D { Name = "{3D}", Document = this, Id = new ElementId(-2L), UniqueId = "stand-in-3d-view" };
        }

        public string Title { get; }
        public string PathName { get; }
        public bool IsLinked { get; internal set; }
        /// <summary>
        /// Fixed values here: never a family, read-only or workshared document and always valid,
        /// while in Revit these follow the document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsReadOnly => false;
        public bool IsWorkshared => false;
        public bool IsValidObject => true;
        public bool IsModified { get; internal set; }
        public Creation.Document Create { get; }
        public View ActiveView { get; internal set; }
        public ApplicationServices.Application Application => ApplicationServices.Application.Shared;

        // Deleting an element deletes its insulation (a link type its instances) and unhooks its connectors
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            // No open transaction is required here, though Revit refuses to delete outside one.
            Element element = GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element " + elementId + " in the document.");
            List<ElementId> deleted = new List<ElementId>();
            foreach (ElementId dependent in InsulationLiningBase.GetInsulationIds(this, elementId)) deleted.AddRange(Delete(dependent));
            foreach (RevitLinkInstance instance in _elements.OfType<RevitLinkInstance>().Where(i => i.TypeId == elementId).ToList()) deleted.AddRange(Delete(instance.Id));
            if (element.Connectors != null)
                foreach (Connector c in element.Connectors.List) foreach (Connector other in c.Refs.ToList()) c.DisconnectFrom(other);
            _elements.Remove(element);
            _byId.Remove(element.Id.Value);
            _byUniqueId.Remove(element.UniqueId);
            IsModified = true;
            _deleted.Add(elementId);
            Record("Deleted " + elementId);
            deleted.Insert(0, elementId);
            return deleted;
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.ToList().Where(id => GetElement(id) != null).SelectMany(Delete).ToList();

        /// <summary>
        /// Saving and closing only add a journal entry; no file is written and the SaveAs options
        /// are ignored, unlike Revit.
        /// </summary>
        public void SaveAs(string path) => Record("Saved as " + path);
        public void SaveAs(string path, SaveAsOptions options) => SaveAs(path);
        public bool Close(bool saveModified) { Record("Closed"); return true; }

        // Stand-in only: transactions, groups and moves, in the order they happened
        public List<string> Journal { get; } = new List<string>();

        internal IReadOnlyList<Element> Elements => _elements;

        public Element GetElement(ElementId id) =>
            id != null && _byId.TryGetValue(id.Value, out Element element) ? element : null;

        public Element GetElement(string uniqueId) =>
            uniqueId != null && _byUniqueId.TryGetValue(uniqueId, out Element element) ? element : null;

        internal void Add(Element element)
        {
            element.Document = this;
            _elements.Add(element);
            _byId[element.Id.Value] = element;
            _byUniqueId[element.UniqueId] = element;
        }

        // A new element gets the next free id and the category named
        internal void AddNew(Element element, string category)
        {
            element.Id = new ElementId(Math.Max(_byId.Count == 0 ? 0 : _byId.Keys.Max(), 1000000) + 1);
            element.UniqueId = "stand-in-" + element.Id.Value;
            element.Category = Category.Named(category);
            Add(element);
            IsModified = true;
            _added.Add(element.Id);
            Record("Created " + element.GetType().Name + " " + element.Id);
        }

        internal void Changed(ElementId id) { IsModified = true; if (!_modified.Contains(id)) _modified.Add(id); }

        internal void ReportChanges(string transactionName)
        {
            if (_added.Count + _modified.Count + _deleted.Count == 0) return;
            var args = new Events.DocumentChangedEventArgs(this, _added.Except(_deleted), _modified.Except(_added).Except(_deleted), _deleted);
            _added.Clear(); _modified.Clear(); _deleted.Clear();
            Application.RaiseDocumentChanged(args);
        }

        internal void Record(string entry)
        {
            lock (Journal) Journal.Add(entry);
            Console.WriteLine("[" + Title + "] " + entry);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        // A fitting joins two connectors where the first one is; an elbow needs connectors at an angle
        public FamilyInstance NewElbowFitting(Connector first, Connector second) =>
            Math.Abs(first.CoordinateSystem.BasisZ.DotProduct(second.CoordinateSystem.BasisZ)) > 0.9999
                ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("An elbow cannot join parallel connectors.")
                : NewFitting("Elbow", first, second);

        /// <summary>
        /// The fitting is a bare family instance named after its kind with a cube box sized from
        /// the first connector's radius, half width or half height (at least 0.1), made without any
        /// family or routing preference, unlike Revit.
        /// </summary>
        FamilyInstance NewFitting(string kind, Connector first, Connector second)
        {
            double r = Math.Max(Math.Max(first.Radius, first.Width / 2), Math.Max(first.Height / 2, 0.1));
            XYZ at = first.Origin, size = new XYZ(r, r, r);
            FamilyInstance fitting = new FamilyInstance { Name = kind, LevelId = first.Owner.LevelId };
            fitting.Box = new BoundingBoxXYZ { Min = at - size, Max = at + size };
            LocationPoint point = new LocationPoint { Owner = fitting };
            point.SetPoint(at);
            fitting.Location = point;
            fitting.Connectors = new ConnectorManager(fitting);
            string category = first.Domain == Domain.DomainHvac ? "Duct Fittings" : first.Domain == Domain.DomainCableTrayConduit
                ? (first.Owner is DB.Electrical.Conduit ? "Conduit Fittings" : "Cable Tray Fittings") : "Pipe Fittings";
            _document.AddNew(fitting, category);
            foreach (Connector end in new[] { first, second })
            {
                Connector own = new Connector(fitting.Connectors, fitting.Connectors.List.Count, end.Origin);
                fitting.Connectors.List.Add(own);
                own.ConnectTo(end);
            }
            return fitting;
        }
    }
}
