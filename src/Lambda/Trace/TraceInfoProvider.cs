/*
 * Holds the trace, transaction and span identifiers. Update copies all three from TraceSupport,
 * and Clear sets them back to null.
 */
namespace Renmelor.Agent.Lambda.Trace
{
    using Renmelor.Agent.Core;

    public class TraceInfoProvider
    {
        public string TraceId { get; set; }
        public string TransactionId { get; set; }
        public string SpanId { get; set; }

        public void Update()
        {
            TraceId = TraceSupport.TraceId;
            TransactionId = TraceSupport.TransactionId;
            SpanId = TraceSupport.SpanId;
        }

        /// <summary>
        /// Clears all three together so no identifier outlives the others.
        /// </summary>
        public void Clear()
        {
            TraceId = null;
            TransactionId = null;
            SpanId = null;
        }
    }
}
