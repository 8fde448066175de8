/*
 * Lists the two shape kinds a DTO can carry: cuboid and cylinder.
 */
namespace RevitPlugin_Solvivo_rest.data.dto
{
    public enum RevitShape
    {
        cuboid,
        cylinder
    }
}
