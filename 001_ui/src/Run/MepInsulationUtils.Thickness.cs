/*
 * Reads and writes MEP insulation thickness in Revit's internal feet. Reading tries an insulation
 * element's own Thickness first, then three built-in thickness parameters in order, and returns
 * the first positive value. Writing sets Thickness on an insulation element, or else the pipe or
 * duct parameter that the caller picks. Both methods log and swallow API exceptions, so callers
 * get 0 or false instead.
 */
namespace Run
{
    using System;
    using Autodesk.Revit.DB;

    public static partial class MepInsulationUtils
    {
        /// <summary>
        /// Thickness in feet of an insulation element (or of whatever element carries an
        /// insulation thickness parameter); 0 when none is found.
        /// </summary>
        public static double GetInsulationThicknessFeet(Element element)
        {
            if (element == null)
                return 0;

            if (element is InsulationLiningBase insulation)
            {
                try
                {
                    // A zero or negative Thickness is not returned; it falls through to the
                    // parameter lookup below.
                    if (insulation.Thickness > 0)
                        return insulation.Thickness;
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Reading the thickness of {DescribeElement(element)} failed: {ex.Message}");
                }
            }

            // The order is pipe, then duct, then reference thickness; an element with several
            // positive values yields the first one found.
            foreach (BuiltInParameter parameterId in new[]
                     {
                         BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE,
                         BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_DUCT,
                         BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS
                     })
            {
                Parameter param = element.get_Parameter(parameterId);
                // A parameter counts only when it has a value, holds a double and is positive, so
                // a stored 0 is treated as not found.
                if (param != null && param.HasValue && param.StorageType == StorageType.Double && param.AsDouble() > 0)
                    return param.AsDouble();
            }

            return 0;
        }

        /// <summary>
        /// Sets the thickness (feet) of a pipe or duct insulation element. Returns false when it cannot be set.
        /// </summary>
        public static bool TrySetInsulationThickness(Element insulationElement, double thicknessFeet, bool isPipeInsulation)
        {
            if (insulationElement == null || !insulationElement.IsValidObject || thicknessFeet <= 0)
                return false;

            try
            {
                // Insulation elements take the Thickness property directly, and isPipeInsulation
                // is then ignored.
                if (insulationElement is InsulationLiningBase insulation)
                {
                    insulation.Thickness = thicknessFeet;
                    return true;
                }

                Parameter param = insulationElement.get_Parameter(isPipeInsulation
                    ? BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE
                    : BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_DUCT);
                // A read-only or non-double parameter returns false without an attempt; otherwise
                // the result of Set is returned.
                if (param != null && !param.IsReadOnly && param.StorageType == StorageType.Double)
                    return param.Set(thicknessFeet);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Setting the insulation thickness of {DescribeElement(insulationElement)} failed: {ex.Message}");
            }

            return false;
        }
    }
}
