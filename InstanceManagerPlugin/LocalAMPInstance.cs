namespace InstanceManagerPlugin
{
    /// <summary>
    /// An instance on this machine, in its own directory under the instance manager's data store.
    /// </summary>
    public class LocalAMPInstance : AMPInstanceBase
    {
    }
}
