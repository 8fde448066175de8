/*
 * Lists two execution modes: Async and BendAsync.
 */
namespace Run
{
    public enum ExecutionType
    {
        Async, 
        BendAsync, 
    }
}
