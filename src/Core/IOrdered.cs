namespace Renmelor.Agent.Core
{
    /// <summary>
    /// Plugins are run in ascending order of this value.
    /// </summary>
    public interface IOrdered
    {
        int Order();
    }
}
