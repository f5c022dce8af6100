using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Trace.Span.SpanFilterer
{
    /// <summary>
    /// Interface for filtering spans while recording
    /// </summary>
    public interface ISpanFilterer
    {
        /// <summary>
        /// Decides whether or not a span should be accepted by the span recorder
        /// </summary>
        /// <param name="span">Span</param>
        /// <returns>True if the span should be accepted, false otherwise</returns>
        bool Accept(IRenmelorSpan span);
    }
}
