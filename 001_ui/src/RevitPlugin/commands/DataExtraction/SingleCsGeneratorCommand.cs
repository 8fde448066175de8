/*
 * Three shape kinds; Cylinder is zero, so an unset Shape reads as Cylinder.
 */
namespace RevitPlugin.commands.DataExtraction
{
    public enum Shape { Cylinder, Rectangular, PointBasedObject }
}
