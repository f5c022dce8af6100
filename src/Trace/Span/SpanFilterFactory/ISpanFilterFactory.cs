/*
 * Builds a span filter.
 */
using System;

namespace Renmelor.Agent.Trace.Span.SpanFilterFactory
{
    public interface ISpanFilterFactory
    {
        SpanFilter.ISpanFilter Create();
    }
}
