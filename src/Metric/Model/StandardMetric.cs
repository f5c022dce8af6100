/*
 * Serializable metric record that adds a name, timestamp, trace ids, a map of named metric values
 * and a tag map to the shared monitoring-data base. Both constructors set the type to "Metric" and
 * start with empty maps. Typed subclasses fill the value map through SetMetric, and MetricSupport
 * writes the trace ids after a provider returns the record.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renmelor.Agent.Core.Model;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Metric.Model
{
    [DataContract]
    [KnownType(typeof(BaseStandardMonitoringData))]
    class StandardMetric : BaseStandardMonitoringData, IMutableMetric
    {

        /// <summary>
        /// The fields are protected, and DataMember makes the DataContract serializer write them
        /// anyway.
        /// </summary>
        [DataMember]
        protected string traceId;

        [DataMember]
        protected string transactionId;
        [DataMember]
        protected string spanId;
        [DataMember]
        protected string metricName;
        [DataMember]
        protected long metricTimestamp;
        [DataMember]
        protected Dictionary<string, object> metrics;
        [DataMember]
        protected Dictionary<string, object> tags;

        public StandardMetric()
        {
            this.type = "Metric";
            this.metrics = new Dictionary<string, object>();
            this.tags = new Dictionary<string, object>();
        }

        public StandardMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            this.type = "Metric";
            this.metrics = new Dictionary<string, object>();
            this.tags = new Dictionary<string, object>();
        }

        /// <summary>
        /// A missing name throws KeyNotFoundException. A boxed value unboxes only to its own type:
        /// after SetMetric("x", 0) the value is an int, so GetMetric&lt;long&gt;("x") throws
        /// InvalidCastException.
        /// </summary>
        public M GetMetric<M>(string name)
        {
            if (metrics == null)
            {
                metrics = new Dictionary<string, object>();
            }
            return (M)(metrics[name]);
        }

        public string GetMetricName()
        {
            return metricName;
        }

        public Dictionary<string, object> GetMetrics()
        {
            return metrics;
        }

        public long GetMetricTimestamp()
        {
            return metricTimestamp;
        }

        public string GetSpanId()
        {
            return spanId;
        }

        public T GetTag<T>(string name)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            return (T)(tags[name]);
        }

        public Dictionary<string, object> GetTags()
        {
            return tags;
        }

        public string GetTraceId()
        {
            return traceId;
        }

        public string GetTransactionId()
        {
            return transactionId;
        }

        /// <summary>
        /// Returns false when the name is absent; the type parameter is not used.
        /// </summary>
        public bool RemoveMetric<M>(string name)
        {
            if (metrics == null)
            {
                metrics = new Dictionary<string, object>();
            }
            return metrics.Remove(name);
        }

        public bool RemoveTag<T>(string name)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            return tags.Remove(name);
        }

        /// <summary>
        /// Replaces any earlier value under the same name, so calling a typed setter twice keeps
        /// only the last value.
        /// </summary>
        public void SetMetric(string name, object value)
        {
            if (metrics == null)
            {
                metrics = new Dictionary<string, object>();
            }
            metrics[name] = value;
        }

        public void SetMetricName(string metricName)
        {
            this.metricName = metricName;
        }

        /// <summary>
        /// Keeps the caller's dictionary itself. Null is accepted: GetMetrics then returns null
        /// until SetMetric, GetMetric or RemoveMetric builds a new map.
        /// </summary>
        public void SetMetrics(Dictionary<string, object> metrics)
        {
            this.metrics = metrics;
        }

        public void SetMetricTimestamp(long metricTimestamp)
        {
            this.metricTimestamp = metricTimestamp;
        }

        public void SetSpanId(string spanId)
        {
            this.spanId = spanId;
        }

        public void SetTag(string name, object value)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, object>();
            }
            tags[name] = value;
        }

        /// <summary>
        /// Behaves like SetMetrics, but for the tag map.
        /// </summary>
        public void SetTags(Dictionary<string, object> tags)
        {
            this.tags = tags;
        }

        public void SetTraceId(string traceId)
        {
            this.traceId = traceId;
        }

        public void SetTransactionId(string transactionId)
        {
            this.transactionId = transactionId;
        }
    }
}
