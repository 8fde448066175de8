// Stand-in for the Revit API (RevitAPI.dll), the document: not Revit. It holds the elements
// read from a JSON model file (ModelFile.cs) and a journal of what the add-ins did to it.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        readonly List<Element> _elements = new List<Element>();
        readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        internal int OpenTransactions;

        internal Document(string title, string pathName) { Title = title; PathName = pathName; }

        public string Title { get; }
        public string PathName { get; }
        public bool IsLinked { get; internal set; }
        public bool IsFamilyDocument => false;
        public bool IsReadOnly => false;
        public bool IsModifiable => OpenTransactions > 0;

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

        internal void Record(string entry)
        {
            lock (Journal) Journal.Add(entry);
            Console.WriteLine("[" + Title + "] " + entry);
        }
    }
}
