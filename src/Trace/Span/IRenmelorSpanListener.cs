namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// Told of the life of every span the Renmelor tracer creates. A listener is named by the
    /// renmelor_agent_lambda_trace_span_listenerConfig setting and created with its config (see
    /// TraceSupport); a short type name is looked up in this namespace.
    /// An exception thrown by a listener is caught and logged, so it never breaks the traced call.
    /// </summary>
    public interface IRenmelorSpanListener
    {
        /// <summary>
        /// The span has been created, started and recorded; its tags are not set yet.
        /// </summary>
        void OnSpanStarted(IRenmelorSpan span);

        /// <summary>
        /// The instrumentation has finished setting the span's initial tags (InitCompleted).
        /// </summary>
        void OnSpanInitCompleted(IRenmelorSpan span);

        /// <summary>
        /// The span has been finished; its finish timestamp and duration are set.
        /// </summary>
        void OnSpanFinished(IRenmelorSpan span);
    }
}
