/*
 * Four authentication states; Pending is zero, so it is the default value.
 */
namespace Services
{
    public enum AuthenticationStatus
    {
        Pending,
        Authenticated,
        Expired,
        Error
    }
}
