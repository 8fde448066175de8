// Stand-in for the Revit API (RevitAPI.dll), views and their graphics: not Revit. A document has
// one 3D view, its active view; a section box and element overrides are kept, not drawn.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        public virtual ViewType ViewType => ViewType.Undefined;
        /// <summary>
        /// Always false here, while in Revit a view template gives true.
        /// </summary>
        public bool IsTemplate => false;
        public Level GenLevel => null;
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides) => _overrides[elementId] = overrides;
        readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();
        /// <summary>
        /// Always true here, for any category; Revit gives false for categories that cannot be
        /// hidden in the view.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId); }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public ICollection<ElementId> Isolated { get; private set; } = new List<ElementId>();
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Isolated = new List<ElementId>(elementIds);
        /// <summary>
        /// The mode is ignored and isolation is cleared for every mode, whereas Revit turns off
        /// only the mode passed.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => Isolated = new List<ElementId>();
    }

    public class View3D : View
    {
        BoundingBoxXYZ _sectionBox;
        public override ViewType ViewType => ViewType.ThreeD;
        public bool IsSectionBoxActive { get => _sectionBox != null; set { if (!value) _sectionBox = null; } }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox == null ? new BoundingBoxXYZ { Enabled = false } :
            new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = _sectionBox.Transform };
        public void SetSectionBox(BoundingBoxXYZ box)
        {
            _sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform };
            Document?.Record("Section box of " + Name + " set to " + box.Min + " - " + box.Max);
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Gives plain black here, so it cannot be told apart from a real black; in Revit it is a
        /// color whose IsValid is false.
        /// </summary>
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public int Transparency { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    }
}
