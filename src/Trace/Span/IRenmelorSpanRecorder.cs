using System.Collections.Generic;

namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// Interface for recording span
    /// Implementations determines what records to be stored and how records to be stored
    /// while behaviour of recording can be changed
    /// </summary>
    interface IRenmelorSpanRecorder
    {
        /// <summary>
        /// Which spans are kept is decided by the recorder, so this may be fewer than were added.
        /// </summary>
        IList<IRenmelorSpan> Get();

        void Add(IRenmelorSpan span);

        /// <summary>
        /// Looks up a recorded span by its span id.
        /// </summary>
        IRenmelorSpan Find(string spanId);

        /// <summary>
        /// Drops every recorded span, for example before the next invocation starts.
        /// </summary>
        void Clear();
    }
}
