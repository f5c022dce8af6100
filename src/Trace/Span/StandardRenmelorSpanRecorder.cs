using System.Collections.Generic;
using System.Threading;

namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// Keeps the spans of the current invocation or request. The list lives in the async flow:
    /// Clear puts a fresh list into the current flow, so a new invocation or request starts empty
    /// and a concurrent request keeps its own list. Code running later in that flow (and in the
    /// tasks it starts) adds to and reads that list.
    /// Clear must run in the flow that later reads the spans, before the spans start: in a
    /// synchronous method, or in the async method that goes on to run the traced code. A value
    /// set inside an awaited async method does not flow back to its caller.
    /// </summary>
    internal class StandardRenmelorSpanRecorder : IRenmelorSpanRecorder
    {
        private sealed class SpanList
        {
            internal readonly List<IRenmelorSpan> Spans = new List<IRenmelorSpan>();
        }

        private readonly AsyncLocal<SpanList> currentSpans = new AsyncLocal<SpanList>();

        /// <summary>
        /// The current flow's list; one is created (in this flow) if there is none yet.
        /// </summary>
        private SpanList Current()
        {
            SpanList list = currentSpans.Value;
            if (list == null)
            {
                list = new SpanList();
                currentSpans.Value = list;
            }
            return list;
        }

        /// <summary>
        /// A copy of the current flow's spans, in the order they were started.
        /// </summary>
        public IList<IRenmelorSpan> Get()
        {
            SpanList list = Current();
            lock (list)
            {
                return new List<IRenmelorSpan>(list.Spans);
            }
        }

        public void Add(IRenmelorSpan span)
        {
            if (span == null)
            {
                return;
            }
            SpanList list = Current();
            lock (list)
            {
                list.Spans.Add(span);
            }
        }

        /// <summary>
        /// The current flow's span with this span id, or null.
        /// </summary>
        public IRenmelorSpan Find(string spanId)
        {
            if (spanId == null)
            {
                return null;
            }
            SpanList list = Current();
            lock (list)
            {
                foreach (IRenmelorSpan span in list.Spans)
                {
                    if (spanId.Equals(span.GetSpanId()))
                    {
                        return span;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a fresh, empty list in the current flow. Lists held by other flows are left as
        /// they are.
        /// </summary>
        public void Clear()
        {
            currentSpans.Value = new SpanList();
        }
    }
}
