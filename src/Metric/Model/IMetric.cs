/*
 * Read view of a named, timestamped metric tied to trace, transaction and span ids. It holds
 * metric values and tags in separate dictionaries.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Metric.Model
{
    interface IMetric : IMonitoringData
    {
        string GetTraceId();

        string GetTransactionId();

        string GetSpanId();

        string GetMetricName();

        long GetMetricTimestamp();

        /// <summary>
        /// Looks up one metric value by name and returns it as M.
        /// </summary>
        M GetMetric<M>(string name);

        Dictionary<string, object> GetMetrics();

        T GetTag<T>(string name);

        Dictionary<string, object> GetTags();
    }
}
