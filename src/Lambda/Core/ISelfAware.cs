namespace Renmelor.Agent.Lambda.Core
{
    public interface ISelfAware
    {
        // Check that is this object empty(default values or not initialized)
        bool IsEmpty();
    }
}
