/*
 * An OpenTracing tracer that also exposes a span recorder.
 */
using OpenTracing;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Trace
{
    interface IRenmelorTracer : ITracer
    {
        IRenmelorSpanRecorder SpanRecorder { get; }
    }
}
