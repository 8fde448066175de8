// Stand-in for the Revit API (RevitAPI.dll), MEP curves, fittings, connectors and insulation: not Revit.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        internal MEPCurve() { Connectors = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager => Connectors;
        public double Diameter { get => Size("Diameter"); set => LookupParameter("Diameter")?.Set(value); }
        double Size(string name) => LookupParameter(name)?.AsDouble() ?? 0;

        internal static T Join<T>(T curve, Connector start, Connector end) where T : MEPCurve
        {
            start?.ConnectTo(curve.Connectors.List[0]);
            end?.ConnectTo(curve.Connectors.List[1]);
            return curve;
        }

        // A new straight curve with a connector at each end, boxed tightly round its line
        internal static T Create<T>(Document document, string category, ElementId typeId, ElementId levelId, XYZ start, XYZ end) where T : MEPCurve, new()
        {
            T curve = new T { TypeId = typeId, LevelId = levelId, Name = category };
            LocationCurve location = new LocationCurve { Owner = curve };
            location.SetCurve(Line.CreateBound(start, end));
            curve.Location = location;
            Outline box = new Outline(start, start);
            box.AddPoint(end);
            curve.Box = new BoundingBoxXYZ { Min = box.MinimumPoint, Max = box.MaximumPoint };
            curve.Connectors.List.Add(new Connector(curve.Connectors, 0, start));
            curve.Connectors.List.Add(new Connector(curve.Connectors, 1, end));
            document.AddNew(curve, category);
            return curve;
        }

        // A new unconnected curve of the same kind, type, level, values and margin between two points
        internal MEPCurve CopyBetween(XYZ start, XYZ end)
        {
            MEPCurve copy = (MEPCurve)System.Activator.CreateInstance(GetType(), true);
            copy.TypeId = TypeId; copy.LevelId = LevelId; copy.Name = Name;
            LocationCurve location = new LocationCurve { Owner = copy };
            location.SetCurve(Line.CreateBound(start, end));
            copy.Location = location;
            if (Box != null && Location is LocationCurve own) copy.Box = LocationCurve.Margin(location.Curve, Box, own.Curve);
            copy.Connectors.List.Add(new Connector(copy.Connectors, 0, start));
            copy.Connectors.List.Add(new Connector(copy.Connectors, 1, end));
            copy.ParameterList.AddRange(ParameterList.Select(p => p.Copy()));
            Document.AddNew(copy, Category?.Name ?? Name);
            return copy;
        }

        // BreakCurve: the curve keeps [start, point]; a new one takes [point, end] and the connections at the end
        internal static ElementId Break(Document document, ElementId curveId, XYZ point)
        {
            MEPCurve curve = document.GetElement(curveId) as MEPCurve;
            if (curve?.Location is not LocationCurve location)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No MEP curve " + curveId + " to break.");
            XYZ start = location.Curve.GetEndPoint(0), end = location.Curve.GetEndPoint(1);
            MEPCurve part = curve.CopyBetween(point, end);
            foreach (Connector c in curve.Connectors.List.Where(c => c.Origin.DistanceTo(end) < c.Origin.DistanceTo(start)))
                foreach (Connector other in c.Refs.ToList()) { c.DisconnectFrom(other); part.Connectors.List[1].ConnectTo(other); }
            location.Curve = Line.CreateBound(start, point);
            return part.Id;
        }
    }

    public class MEPCurveType : ElementType { }

    public class FamilyInstance : Element
    {
        public MEPModel MEPModel => Connectors == null ? null
            : Category?.Name?.EndsWith("Fittings") == true ? new MechanicalFitting(Connectors) : new MEPModel(Connectors);
        /// <summary>
        /// Only the location point's offset is returned; Revit's transform also carries the
        /// instance's rotation and mirroring.
        /// </summary>
        public Transform GetTransform() => Transform.CreateTranslation((Location as LocationPoint)?.Point ?? XYZ.Zero);
    }

    public class MEPModel
    {
        internal MEPModel(ConnectorManager manager) { ConnectorManager = manager; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(ConnectorManager manager) : base(manager) { }
        /// <summary>
        /// The part type is guessed from the connector count, 2 as Elbow and 3 as Tee, whereas
        /// Revit reads it from the family, so a two-connector transition reads as Elbow here.
        /// </summary>
        public PartType PartType => ConnectorManager.List.Count == 2 ? PartType.Elbow : ConnectorManager.List.Count == 3 ? PartType.Tee : PartType.Normal;
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> List = new List<Connector>();
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(List);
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
        /// <summary>
        /// Every connector reports End here; Revit has other connector types too, such as Curve.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        /// <summary>
        /// The domain is inferred from the owner's class or category name, so a fitting in "Pipe
        /// Fittings" is piping and one in "Mechanical Equipment" is Undefined, while Revit takes
        /// each connector's domain from its family.
        /// </summary>
        public Domain Domain => Owner is Plumbing.Pipe ? Domain.DomainPiping : Owner is Mechanical.Duct ? Domain.DomainHvac
            : Owner is Electrical.CableTray || Owner is Electrical.Conduit ? Domain.DomainCableTrayConduit
            : Owner is MEPCurve || Owner.Category?.Name is not string c ? Domain.Undefined
            : c.StartsWith("Pipe") || c == "Sprinklers" || c == "Plumbing Fixtures" ? Domain.DomainPiping
            : c.StartsWith("Duct") || c == "Air Terminals" ? Domain.DomainHvac
            : c.StartsWith("Cable Tray") || c.StartsWith("Conduit") ? Domain.DomainCableTrayConduit : Domain.Undefined;
        /// <summary>
        /// Only Round or Rectangular come out; Revit connectors can also be Oval.
        /// </summary>
        public ConnectorProfileType Shape => Owner.LookupParameter("Diameter") != null || Owner is Plumbing.Pipe ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
        public double Radius => (Owner.LookupParameter("Diameter")?.AsDouble() ?? 0) / 2;
        public double Width => Owner.LookupParameter("Width")?.AsDouble() ?? 0;
        public double Height => Owner.LookupParameter("Height")?.AsDouble() ?? 0;
        // Connectors of a curve point out of its ends, those of a fitting away from its point
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = XYZ.BasisZ;
                if (Owner.Location is LocationCurve lc)
                {
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    z = (Origin.DistanceTo(a) <= Origin.DistanceTo(b) ? a - b : b - a).Normalize();
                }
                else if (Owner.Location is LocationPoint lp && lp.Point.DistanceTo(Origin) > 1e-9)
                    z = (Origin - lp.Point).Normalize();
                // Revit takes this system from the element's geometry; here, for a pipe from
                // (0,0,0) to (10,0,0), the start connector gets Z (-1,0,0), X = BasisZ × Z =
                // (0,-1,0) and Y = Z × X = (0,0,1).
                XYZ x = (System.Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z)).Normalize();
                return new Transform { Origin = Origin, BasisZ = z, BasisX = x, BasisY = z.CrossProduct(x) };
            }
        }
        public void ConnectTo(Connector other)
        {
            if (Refs.Contains(other)) return;
            Refs.Add(other);
            other.Refs.Add(this);
            Owner.Document?.Record("Connected " + Owner.Id + " to " + other.Owner.Id);
        }
        public void DisconnectFrom(Connector other) { Refs.Remove(other); other.Refs.Remove(this); }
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

    public abstract class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Thickness { get => LookupParameter("Thickness")?.AsDouble() ?? 0; set => LookupParameter("Thickness")?.Set(value); }
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostId) =>
            document.Elements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId).Select(i => i.Id).ToList();

        // A new insulation element round its host, boxed by the host's box grown by the thickness
        internal static T Create<T>(Document document, ElementId hostId, ElementId typeId, double thickness, string category) where T : InsulationLiningBase, new()
        {
            // Any element with this id can host here; Revit's Create accepts only pipes or ducts
            // and their fittings and accessories.
            Element host = document.GetElement(hostId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element " + hostId + " to insulate.");
            XYZ t = new XYZ(thickness, thickness, thickness);
            T insulation = new T { HostElementId = hostId, TypeId = typeId, LevelId = host.LevelId, Name = category };
            if (host.Box != null) insulation.Box = new BoundingBoxXYZ { Min = host.Box.Min - t, Max = host.Box.Max + t };
            insulation.ParameterList.Add(new Parameter("Thickness", thickness, StorageType.Double));
            document.AddNew(insulation, category);
            return insulation;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        /// <summary>
        /// systemTypeId is ignored, so the pipe gets no piping system type, unlike Revit.
        /// </summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            MEPCurve.Create<Pipe>(document, "Pipes", pipeTypeId, levelId, startPoint, endPoint);
        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, Connector endConnector) =>
            MEPCurve.Join(MEPCurve.Create<Pipe>(document, "Pipes", pipeTypeId, levelId, startConnector.Origin, endConnector.Origin), startConnector, endConnector);
    }
    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) => MEPCurve.Break(document, pipeId, ptBreak);
    }
    public class PipeType : MEPCurveType { }
    public class PipeInsulationType : ElementType { }
    public class PipeInsulation : InsulationLiningBase
    {
        public static PipeInsulation Create(Document document, ElementId pipeId, ElementId typeId, double thickness) =>
            Create<PipeInsulation>(document, pipeId, typeId, thickness, "Pipe Insulations");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, Connector endConnector) =>
            MEPCurve.Join(MEPCurve.Create<Duct>(document, "Ducts", ductTypeId, levelId, startConnector.Origin, endConnector.Origin), startConnector, endConnector);
    }
    public static class MechanicalUtils
    {
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) => MEPCurve.Break(document, ductId, ptBreak);
    }
    public class DuctType : MEPCurveType { }
    public class DuctInsulationType : ElementType { }
    public class DuctInsulation : InsulationLiningBase
    {
        public static DuctInsulation Create(Document document, ElementId ductId, ElementId typeId, double thickness) =>
            Create<DuctInsulation>(document, ductId, typeId, thickness, "Duct Insulations");
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
        public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            MEPCurve.Create<CableTray>(document, "Cable Trays", cableTrayTypeId, levelId, startPoint, endPoint);
    }
    public class CableTrayType : MEPCurveType { }
    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            MEPCurve.Create<Conduit>(document, "Conduits", conduitTypeId, levelId, startPoint, endPoint);
    }
    public class ConduitType : MEPCurveType { }
}
