// Stand-in for the OpenTracing package, which NuGet here does not serve: only the members this agent calls.
using System;

namespace OpenTracing
{
    /// <summary>
    /// Marker for a tracer. The agent's tracer supplies its own members; none is called through
    /// this interface.
    /// </summary>
    public interface ITracer
    {
    }

    public interface ISpanContext
    {
        string TraceId { get; }

        string SpanId { get; }
    }

    public interface ISpan
    {
        ISpanContext Context { get; }

        ISpan SetTag(string key, string value);

        ISpan SetOperationName(string operationName);

        void Finish();

        void Finish(DateTimeOffset finishTimestamp);
    }

    public interface IScope : IDisposable
    {
        /// <summary>
        /// The span this scope made active; null for a scope activated with no span.
        /// </summary>
        ISpan Span { get; }
    }

    public interface IScopeManager
    {
        /// <summary>
        /// The scope active in the current async flow, or null.
        /// </summary>
        IScope Active { get; }

        IScope Activate(ISpan span, bool finishSpanOnDispose);
    }

    public interface ISpanBuilder
    {
        ISpanBuilder AsChildOf(ISpanContext parent);

        IScope StartActive(bool finishSpanOnDispose);

        ISpan Start();
    }
}
