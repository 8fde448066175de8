/*
 * Generic filter contract: an implementation decides whether one item passes.
 */
namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public interface ISamrocFilterStrategy<T>
    {
        bool IsSatified(T item);
    }
}
