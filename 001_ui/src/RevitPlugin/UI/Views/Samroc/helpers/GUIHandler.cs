/*
 * Names the two resolution strategies on offer: Move and Bend.
 */
namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public enum ResolutionStrategy
    {
        Move,
        Bend
    };
}
