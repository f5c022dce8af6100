// Stand-in for the OpenTracing package, which NuGet here does not serve: only the members this agent calls.
using System.Threading;

namespace OpenTracing.Util
{
    /// <summary>
    /// Keeps the active scope per async flow: a scope activated in an async method is seen by the
    /// code it awaits and calls, and not by other flows.
    /// </summary>
    public class AsyncLocalScopeManager : IScopeManager
    {
        private readonly AsyncLocal<AsyncLocalScope> current = new AsyncLocal<AsyncLocalScope>();

        public IScope Active
        {
            get { return current.Value; }
        }

        /// <summary>
        /// The new scope remembers the one it replaces and becomes active. The span may be null.
        /// </summary>
        public IScope Activate(ISpan span, bool finishSpanOnDispose)
        {
            return new AsyncLocalScope(this, span, finishSpanOnDispose);
        }

        private sealed class AsyncLocalScope : IScope
        {
            private readonly AsyncLocalScopeManager manager;
            private readonly bool finishOnDispose;
            private readonly AsyncLocalScope scopeToRestore;
            private int disposed;

            public AsyncLocalScope(AsyncLocalScopeManager manager, ISpan span, bool finishOnDispose)
            {
                this.manager = manager;
                this.finishOnDispose = finishOnDispose;
                Span = span;
                scopeToRestore = manager.current.Value;
                manager.current.Value = this;
            }

            public ISpan Span { get; }

            /// <summary>
            /// Finishes the span if asked to, then restores the replaced scope, but only while
            /// this scope is still the active one. A second dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }

                if (finishOnDispose && Span != null)
                {
                    Span.Finish();
                }

                if (ReferenceEquals(manager.current.Value, this))
                {
                    manager.current.Value = scopeToRestore;
                }
            }
        }
    }

    /// <summary>
    /// Holds the tracer registered for the process.
    /// </summary>
    public static class GlobalTracer
    {
        private static ITracer tracer;

        public static ITracer Instance
        {
            get { return Volatile.Read(ref tracer); }
        }

        public static void Register(ITracer tracer)
        {
            Volatile.Write(ref GlobalTracer.tracer, tracer);
        }
    }
}
