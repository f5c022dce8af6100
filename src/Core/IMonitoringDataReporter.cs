namespace Renmelor.Agent.Core
{
    /// <summary>
    /// Takes monitoring data to be sent; contravariant so a reporter of any data serves a narrower
    /// kind, such as logs.
    /// </summary>
    public interface IMonitoringDataReporter<in T>
    {
        void Report(T data);
    }
}
