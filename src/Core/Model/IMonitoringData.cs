namespace Renmelor.Agent.Core.Model
{
    /// <summary>
    /// Marker for every kind of data the agent reports: spans, invocations, logs and metrics.
    /// </summary>
    public interface IMonitoringData
    {
    }
}
