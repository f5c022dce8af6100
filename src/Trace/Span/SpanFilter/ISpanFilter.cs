using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Trace.Span.SpanFilter
{
    /// <summary>
    /// Interface for filtering spans while recording
    /// </summary>
    public interface ISpanFilter
    {
        /// <summary>
        /// Decides whether or not a span matches the filter
        /// </summary>
        /// <param name="span">Span</param>
        /// <returns>True if the span matches, false otherwise</returns>
        bool Matches(IRenmelorSpan span);
    }
}
