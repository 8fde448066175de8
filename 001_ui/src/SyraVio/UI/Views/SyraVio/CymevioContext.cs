/*
 * Lists the four status values a clash can take, Active through Completed.
 */
namespace SyraVio.UI.Views.SyraVio
{
    public enum ClashStatus
    {
        Active,
        Reviewed,
        Verified,
        Completed
    }
}
