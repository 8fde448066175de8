// Stand-in for the Revit API (RevitAPI.dll), elements: not Revit. An element holds what the
// JSON model file gives it (see ModelFile.cs); its geometry is the box of its bounding box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        internal Element() { }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public bool Pinned { get; set; }
        internal BoundingBoxXYZ Box { get; set; }
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal ConnectorManager Connectors;
        internal List<Parameter> ParameterList { get; } = new List<Parameter>();

        public ParameterSet Parameters => new ParameterSet(ParameterList);
        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameter) => ParameterNames.For(parameter).Select(LookupParameter).FirstOrDefault(p => p != null);
        public ElementId GetTypeId() => TypeId;

        /// <summary>
        /// The view argument is ignored, so the box is the same in every view, where Revit's can
        /// depend on the view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) =>
            Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max };

        /// <summary>
        /// Options are ignored and the geometry is one box solid of the bounding box, where Revit
        /// gives the element's real geometry.
        /// </summary>
        public GeometryElement get_Geometry(Options options) =>
            Box == null ? null : new GeometryElement(Solid.Box(Box.Min, Box.Max));

        // What a move changes: the box, the location and the connectors
        internal virtual void MoveBy(XYZ translation)
        {
            if (Box != null) Box = new BoundingBoxXYZ { Min = Box.Min + translation, Max = Box.Max + translation };
            if (Location is LocationCurve curve) curve.SetCurve(curve.Curve.CreateTransformed(Transform.CreateTranslation(translation)));
            if (Location is LocationPoint point) point.SetPoint(point.Point + translation);
            if (Connectors != null) foreach (Connector connector in Connectors.List) connector.Origin += translation;
        }

        // What a rotation changes: the location and the connectors
        internal virtual void RotateBy(Transform rotation)
        {
            if (Location is LocationCurve curve) curve.SetCurve(curve.Curve.CreateTransformed(rotation));
            if (Location is LocationPoint point) point.SetPoint(rotation.OfPoint(point.Point));
            if (Connectors != null) foreach (Connector connector in Connectors.List) connector.Origin = rotation.OfPoint(connector.Origin);
        }
    }

    public class ElementType : Element { }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
        public static Level Create(Document document, double elevation)
        {
            Level level = new Level { Elevation = elevation, Name = "Level " + elevation };
            document.AddNew(level, "Levels");
            return level;
        }
    }

    public abstract class Location
    {
        internal Element Owner;
        /// <summary>
        /// Move and Rotate always return true and need no open transaction here; Revit needs one
        /// and can return false.
        /// </summary>
        public bool Move(XYZ translation) { Owner.MoveBy(translation); Owner.Document?.Changed(Owner.Id); return true; }
        public bool Rotate(Line axis, double angle)
        {
            Owner.RotateBy(Transform.CreateRotationAtPoint(axis.GetEndPoint(1) - axis.GetEndPoint(0), angle, axis.GetEndPoint(0)));
            Owner.Document?.Changed(Owner.Id);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        Curve _curve;
        public Curve Curve
        {
            get => _curve;
            // The element follows its new curve: the box keeps its margin round the curve, end connectors follow the ends
            set
            {
                if (Owner?.Box != null && _curve != null) Owner.Box = Margin(value, Owner.Box, _curve);
                if (Owner?.Connectors != null && _curve != null)
                    foreach (Connector c in Owner.Connectors.List)
                        c.Origin = c.Origin.DistanceTo(_curve.GetEndPoint(0)) <= c.Origin.DistanceTo(_curve.GetEndPoint(1)) ? value.GetEndPoint(0) : value.GetEndPoint(1);
                _curve = value;
                Owner?.Document?.Changed(Owner.Id);
            }
        }
        internal void SetCurve(Curve curve) => _curve = curve;
        internal static BoundingBoxXYZ Margin(Curve curve, BoundingBoxXYZ oldBox, Curve oldCurve)
        {
            XYZ a = oldCurve.GetEndPoint(0), b = oldCurve.GetEndPoint(1), p = curve.GetEndPoint(0), q = curve.GetEndPoint(1);
            XYZ low = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)) - oldBox.Min;
            XYZ high = oldBox.Max - new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Min(p.Z, q.Z)) - low,
                Max = new XYZ(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), Math.Max(p.Z, q.Z)) + high,
            };
        }
    }

    public class LocationPoint : Location
    {
        XYZ _point;
        public XYZ Point { get => _point; set => Move(value - _point); }
        internal void SetPoint(XYZ point) => _point = point;
    }

    /// <summary>
    /// Only Model and Internal exist here; Revit's CategoryType also has Annotation and
    /// AnalyticalModel.
    /// </summary>
    public enum CategoryType { Model = 1, Internal = 3 }

    public class Category
    {
        static readonly Dictionary<string, BuiltInCategory> Known = new Dictionary<string, BuiltInCategory>
        {
            ["Pipes"] = BuiltInCategory.OST_PipeCurves, ["Ducts"] = BuiltInCategory.OST_DuctCurves,
            ["Pipe Fittings"] = BuiltInCategory.OST_PipeFitting, ["Duct Fittings"] = BuiltInCategory.OST_DuctFitting,
            ["Cable Trays"] = BuiltInCategory.OST_CableTray, ["Conduits"] = BuiltInCategory.OST_Conduit,
            ["Structural Framing"] = BuiltInCategory.OST_StructuralFraming, ["Walls"] = BuiltInCategory.OST_Walls,
            ["Floors"] = BuiltInCategory.OST_Floors, ["Generic Models"] = BuiltInCategory.OST_GenericModel,
            ["Levels"] = BuiltInCategory.OST_Levels, ["RVT Links"] = BuiltInCategory.OST_RvtLinks,
            ["Cable Tray Fittings"] = BuiltInCategory.OST_CableTrayFitting, ["Conduit Fittings"] = BuiltInCategory.OST_ConduitFitting,
            ["Ceilings"] = BuiltInCategory.OST_Ceilings, ["Columns"] = BuiltInCategory.OST_Columns,
            ["Structural Columns"] = BuiltInCategory.OST_StructuralColumns, ["Duct Accessories"] = BuiltInCategory.OST_DuctAccessory,
            ["Pipe Accessories"] = BuiltInCategory.OST_PipeAccessory, ["Air Terminals"] = BuiltInCategory.OST_DuctTerminal,
            ["Flex Ducts"] = BuiltInCategory.OST_FlexDuctCurves, ["Flex Pipes"] = BuiltInCategory.OST_FlexPipeCurves,
            ["Mechanical Equipment"] = BuiltInCategory.OST_MechanicalEquipment, ["Sprinklers"] = BuiltInCategory.OST_Sprinklers,
            ["Pipe Insulations"] = BuiltInCategory.OST_PipeInsulations, ["Duct Insulations"] = BuiltInCategory.OST_DuctInsulations,
            ["Plumbing Fixtures"] = BuiltInCategory.OST_PlumbingFixtures, ["Grids"] = BuiltInCategory.OST_Grids,
            ["Views"] = BuiltInCategory.OST_Views,
        };
        static readonly Dictionary<string, Category> Made = new Dictionary<string, Category>();

        Category(string name, BuiltInCategory builtIn) { Name = name; BuiltInCategory = builtIn; Id = new ElementId(builtIn); }

        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType => Name == "Views" ? CategoryType.Internal : CategoryType.Model;
        /// <summary>
        /// The document argument is ignored: one category per name is shared by every document,
        /// unlike Revit.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory category) =>
            Made.Values.FirstOrDefault(c => c.BuiltInCategory == category) ?? Named(Known.FirstOrDefault(k => k.Value == category).Key ?? category.ToString());

        internal static Category Named(string name)
        {
            lock (Made)
            {
                if (!Made.TryGetValue(name, out Category category))
                    Made[name] = category = new Category(name,
                        Known.TryGetValue(name, out var builtIn) ? builtIn : BuiltInCategory.INVALID);
                return category;
            }
        }
        internal static string NameOf(BuiltInCategory category) => Known.FirstOrDefault(k => k.Value == category).Key;
    }

    /// <summary>
    /// ElementSet and CategorySet here have no Insert and are always empty, unlike Revit's, which
    /// can be filled.
    /// </summary>
    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> _items = new List<Category>();
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
            GlobalPoint = element.Box == null ? XYZ.Zero : (element.Box.Min + element.Box.Max) / 2;
        }
        public ElementId ElementId { get; internal set; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
    }
}
