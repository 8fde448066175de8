namespace Run
{
    /// <summary>
    /// One subsystem of a <see cref="SystemBendingResponse"/>. No caller reads a member of it yet:
    /// the system-bend flow deserialises <c>List&lt;BendingSystem&gt;</c> instead.
    /// </summary>
    public class SubsystemData
    {
    }
}
