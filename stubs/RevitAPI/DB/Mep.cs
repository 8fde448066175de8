// Stand-in for the Revit API (RevitAPI.dll), MEP curves and connectors: not Revit.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        internal MEPCurve() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public double Diameter => LookupParameter("Diameter")?.AsDouble() ?? 0;
        public double Width => LookupParameter("Width")?.AsDouble() ?? 0;
        public double Height => LookupParameter("Height")?.AsDouble() ?? 0;

        internal override void MoveBy(XYZ translation)
        {
            base.MoveBy(translation);
            foreach (Connector connector in ConnectorManager.List) connector.Origin += translation;
        }
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> List = new List<Connector>();
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(List);
        public ConnectorSet UnusedConnectors => new ConnectorSet(List.Where(c => !c.IsConnected));
    }

    public class Connector
    {
        internal readonly List<Connector> Refs = new List<Connector>();
        internal Connector(ConnectorManager manager, int id, XYZ origin) { ConnectorManager = manager; Id = id; Origin = origin; }
        public int Id { get; }
        public XYZ Origin { get; internal set; }
        public ConnectorManager ConnectorManager { get; }
        public Element Owner => ConnectorManager.Owner;
        public bool IsConnected => Refs.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(Refs);
        public bool IsConnectedTo(Connector other) => Refs.Contains(other);
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { }
}
