/*
 * A span that is both an OpenTracing ISpan and a piece of monitoring data. It adds trace and
 * transaction ids, span order, a parent link, service, class and domain names, timing and typed
 * tags.
 */
using OpenTracing;
using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// Interface for Span which is readonly and created by Renmelor agent
    /// </summary>
    public interface IRenmelorSpan : ISpan, IMonitoringData
    {
        string GetTraceId();

        string GetTransactionId();

        long GetSpanOrder();

        string GetSpanId();

        string GetParentSpanId();

        string GetOperationName();

        string GetServiceName();

        string GetClassName();

        string GetDomainName();

        long GetStartTimestamp();

        long GetFinishTimestamp();

        long GetDuration();

        T GetTag<T>(string name);

        Dictionary<string, object> GetTags();

        /// <summary>
        /// Although the summary calls this view readonly, it still adds tags and records an
        /// exception on the span.
        /// </summary>
        IRenmelorSpan SetTag(string name, object value);

        void TagError(System.Exception exception);
    }
}
