/*
 * Write side of a metric. It sets single entries or whole dictionaries for both metric values and
 * tags.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Metric.Model
{
    interface IMutableMetric : IMetric, IMutableMonitoringData
    {
        void SetTraceId(string traceId);

        void SetTransactionId(string transactionId);

        void SetSpanId(string spanId);

        void SetMetricName(string metricName);

        void SetMetricTimestamp(long metricTimestamp);

        void SetMetrics(Dictionary<string, object> metrics);

        void SetMetric(string name, object value);

        /// <summary>
        /// Removal returns a bool. The type parameters M and T do not appear in the parameters.
        /// </summary>
        bool RemoveMetric<M>(string name);

        void SetTags(Dictionary<string, object> tags);

        void SetTag(string name, object value);

        bool RemoveTag<T>(string name);
    }
}
