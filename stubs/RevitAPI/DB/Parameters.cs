// Stand-in for the Revit API (RevitAPI.dll), parameters and units: not Revit. Parameters are the
// model file's named values; a built-in parameter reads the named value it stands for.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Parameters hold one value with a storage type. Set only stores a value whose type matches
    /// that storage type and otherwise returns false. IsReadOnly is always false here, where Revit
    /// reports true for parameters that cannot be edited. ParameterNames lists, for each built-in
    /// parameter, the file names it may stand for, or an empty array.
    /// </summary>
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
        internal Parameter Copy() => new Parameter(Definition.Name, _value, StorageType);
        public bool IsReadOnly => false;
        public bool HasValue => _value != null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        public string AsValueString() => _value is double d ? d.ToString(CultureInfo.InvariantCulture) : _value?.ToString();
        public bool Set(double value) => SetValue(StorageType.Double, value);
        bool SetValue(StorageType type, object value)
        {
            if (type != StorageType) return false;
            _value = value;
            return true;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The model file's names for the built-in parameters
    static class ParameterNames
    {
        static readonly Dictionary<BuiltInParameter, string[]> Names = new Dictionary<BuiltInParameter, string[]>
        {
            [BuiltInParameter.RBS_CURVE_DIAMETER_PARAM] = new[] { "Diameter" },
            [BuiltInParameter.RBS_FABRICATION_DIAMETER_WIDTH_PARAM] = new[] { "Diameter", "Width" },
            [BuiltInParameter.RBS_PIPE_OUTER_DIAMETER] = new[] { "Outside Diameter", "Diameter" },
            [BuiltInParameter.PIPE_INSIDE_DIAMETER] = new[] { "Inside Diameter", "Diameter" },
            [BuiltInParameter.RBS_CURVE_WIDTH_PARAM] = new[] { "Width" },
            [BuiltInParameter.RBS_CURVE_HEIGHT_PARAM] = new[] { "Height" },
            [BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM] = new[] { "Width" },
            [BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM] = new[] { "Height" },
            [BuiltInParameter.RBS_DUCT_SLOPE] = new[] { "Slope" },
            [BuiltInParameter.RBS_PIPE_SLOPE] = new[] { "Slope" },
            [BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM] = new[] { "System Classification" },
            [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = new[] { "Unconnected Height" },
            [BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS] = new[] { "Insulation Thickness" },
            [BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE] = new[] { "Thickness" },
            [BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_DUCT] = new[] { "Thickness" },
        };
        internal static string[] For(BuiltInParameter parameter) => Names.TryGetValue(parameter, out string[] names) ? names : new string[0];
    }
}
