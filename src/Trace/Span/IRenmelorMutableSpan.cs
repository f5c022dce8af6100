/*
 * Write side of a span. Its setters return IRenmelorSpan, which allows chaining, but once a call
 * returns IRenmelorSpan only SetTag and TagError are left to chain. There are no setters for span
 * order, parent span id, operation name or duration. Through IMutableMonitoringData it also gets
 * the shared void setters.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// Interface for Span that can be mutated
    /// </summary>
    interface IRenmelorMutableSpan : IRenmelorSpan, IMutableMonitoringData
    {
        IRenmelorSpan SetTraceId(string traceId);

        IRenmelorSpan SetTransactionId(string transactionId);

        IRenmelorSpan SetServiceName(string serviceName);

        IRenmelorSpan SetClassName(string className);

        IRenmelorSpan SetDomainName(string domainName);

        IRenmelorSpan SetTags(Dictionary<string, object> tags);

        /// <summary>
        /// Removes a tag by name and returns the span, unlike the generic removals in the log and
        /// metric interfaces that return bool.
        /// </summary>
        IRenmelorSpan RemoveTag(string name);

        IRenmelorSpan SetStartTimestamp(long startTimestamp);

        IRenmelorSpan SetFinishTimestamp(long finishTimestamp);

        IRenmelorSpan SetSpanId(string spanId);
    }
}
