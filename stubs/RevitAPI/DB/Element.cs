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
        internal BoundingBoxXYZ Box { get; set; }
        internal List<Parameter> ParameterList { get; } = new List<Parameter>();

        public IList<Parameter> Parameters => ParameterList;
        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);

        public BoundingBoxXYZ get_BoundingBox(View view) =>
            Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max };

        public GeometryElement get_Geometry(Options options) =>
            Box == null ? null : new GeometryElement(Solid.Box(Box.Min, Box.Max));

        // What a move changes: the box, the location and the connectors
        internal virtual void MoveBy(XYZ translation)
        {
            if (Box != null) Box = new BoundingBoxXYZ { Min = Box.Min + translation, Max = Box.Max + translation };
            if (Location is LocationCurve curve) curve.SetCurve(curve.Curve.CreateTransformed(Transform.CreateTranslation(translation)));
            if (Location is LocationPoint point) point.SetPoint(point.Point + translation);
        }
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
        public double ProjectElevation => Elevation;
    }

    public class View : Element { }

    // A link to another model file; its document is read when first asked for
    public class RevitLinkInstance : Element
    {
        internal string ModelPath;
        internal XYZ Offset = XYZ.Zero;
        Document _linked;
        public Document GetLinkDocument()
        {
            if (_linked == null && System.IO.File.Exists(ModelPath))
            {
                _linked = ModelFile.Read(ModelPath);
                _linked.IsLinked = true;
            }
            return _linked;
        }
        public Transform GetTotalTransform() => Transform.CreateTranslation(Offset);
        public Transform GetTransform() => GetTotalTransform();
    }

    public abstract class Location
    {
        internal Element Owner;
        public bool Move(XYZ translation) { Owner.MoveBy(translation); return true; }
    }

    public class LocationCurve : Location
    {
        Curve _curve;
        public Curve Curve
        {
            get => _curve;
            // The element follows its new curve (the box moves with the curve's midpoint)
            set
            {
                XYZ shift = Mid(value) - Mid(_curve);
                if (Owner?.Box != null) Owner.Box = new BoundingBoxXYZ { Min = Owner.Box.Min + shift, Max = Owner.Box.Max + shift };
                _curve = value;
            }
        }
        internal void SetCurve(Curve curve) => _curve = curve;
        static XYZ Mid(Curve c) => (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2;
    }

    public class LocationPoint : Location
    {
        XYZ _point;
        public XYZ Point { get => _point; set => Move(value - _point); }
        public double Rotation => 0;
        internal void SetPoint(XYZ point) => _point = point;
    }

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
        };
        static readonly Dictionary<string, Category> Made = new Dictionary<string, Category>();

        Category(string name, BuiltInCategory builtIn) { Name = name; BuiltInCategory = builtIn; Id = new ElementId(builtIn); }

        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }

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
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_GenericModel = -2000151, OST_Levels = -2000240,
        OST_StructuralFraming = -2001320, OST_RvtLinks = -2001352, OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049,
        OST_CableTray = -2008130, OST_Conduit = -2008132,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        object _value;
        internal Parameter(string name, object value, StorageType type) { Definition = new Definition(name); _value = value; StorageType = type; }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly => false;
        public bool HasValue => _value != null;
        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : _value?.ToString();
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);
        bool SetValue(StorageType type, object value)
        {
            if (type != StorageType) return false;
            _value = value;
            return true;
        }
    }

    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public bool Contains(Element element) => _items.Contains(element);
        public void Clear() => _items.Clear();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (_items.Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Contains(category);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
