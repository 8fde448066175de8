/*
 * Supplies one shared set of built-in categories that an element's category can be tested against
 * with a HashSet lookup.
 */
namespace Run
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Built-In Categories that pass through Move-tool analysis: building hosts
    /// (ceilings, walls, floors, columns, structural framing) and MEP elements.
    /// </summary>
    public static class RelevantCategories
    {
        /// <summary>
        /// The field is readonly only as a reference; the HashSet itself stays mutable, so Add or
        /// Remove changes the set for every user. OST_Columns and OST_StructuralColumns are both
        /// listed, so both kinds of column qualify.
        /// </summary>
        public static readonly HashSet<BuiltInCategory> TrackedCategories = new()
        {
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_DuctTerminal,
        };
    }
}
