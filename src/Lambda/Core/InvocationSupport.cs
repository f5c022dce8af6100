/*
 * Holds per-flow invocation state (agent and user tags, the error, the timeout flag and incoming
 * trace links) in an AsyncLocal, so invocations running on separate async flows don't see each
 * other's values. Every accessor goes through Current, which creates an empty state on first use.
 * Outgoing links are not stored at all; they are gathered on demand from the spans the tracer has
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// What the current invocation or request collects besides its spans: tags, error, timeout
    /// and incoming trace links. Kept per async flow; Clear starts a new set for the current flow,
    /// and tasks started from it share that set.
    /// </summary>
    public static class InvocationSupport
    {
        private class State
        {
            public readonly Dictionary<string, object> AgentTags = new Dictionary<string, object>();
            public readonly Dictionary<string, object> UserTags = new Dictionary<string, object>();
            public readonly List<string> IncomingTraceLinks = new List<string>();
            public Exception Error;
            public bool Timeout;
        }

        /// <summary>
        /// AsyncLocal passes a value down to tasks started later, but a value assigned inside a
        /// child task is not visible to its parent. A state that Current creates lazily in a child
        /// is therefore lost to the parent flow.
        /// </summary>
        private static readonly AsyncLocal<State> state = new AsyncLocal<State>();

        private static State Current
        {
            get
            {
                // A flow with no state gets an empty one on first access rather than null, so
                // getters return defaults such as null error and false timeout.
                if (state.Value == null)
                {
                    state.Value = new State();
                }
                return state.Value;
            }
        }

        public static void Clear()
        {
            state.Value = new State();
        }

        public static bool Timeout => Current.Timeout;

        public static void SetTimeout(bool timeout)
        {
            Current.Timeout = timeout;
        }

        public static Exception GetError()
        {
            return Current.Error;
        }

        public static void SetError(Exception error)
        {
            Current.Error = error;
        }

        public static void SetAgentTag(string name, object value)
        {
            Current.AgentTags[name] = value;
        }

        public static Dictionary<string, object> GetAgentTags()
        {
            // Returns a copy, so tags set later on the flow don't change a dictionary already
            // handed out.
            return new Dictionary<string, object>(Current.AgentTags);
        }

        public static void SetUserTag(string name, object value)
        {
            Current.UserTags[name] = value;
        }

        public static Dictionary<string, object> GetUserTags()
        {
            return new Dictionary<string, object>(Current.UserTags);
        }

        public static List<string> getIncomingTraceLinks()
        {
            // Returns the live list, not a copy; InvocationTraceHelper.AddIncomingTraceLinks
            // appends to it through this method.
            return Current.IncomingTraceLinks;
        }

        /// <summary>
        /// The trace links of the spans that called out during the invocation.
        /// </summary>
        public static List<string> getOutgoingTraceLinks()
        {
            var links = new List<string>();
            foreach (IRenmelorSpan span in TraceSupport.Tracer.SpanRecorder.Get())
            {
                // Links from all recorded spans are concatenated, and duplicates across spans are
                // kept.
                List<string> spanLinks = span.GetTag<List<string>>(CommonTags.TRACE_LINKS);
                if (spanLinks != null)
                {
                    links.AddRange(spanLinks);
                }
            }
            return links;
        }
    }
}
