/*
 * Six status values an item can take; Approved is zero, so it is the default.
 */
namespace DataStructure.Calvefen
{
    public enum Status
    {
        Approved,
        Resolved,
        UnResolved,
        Deleted,
        NewClash,
        Manual
    }
}
