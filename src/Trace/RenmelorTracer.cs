using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using OpenTracing;
using OpenTracing.Propagation;
using Renmelor.Agent.Trace.Codec;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Trace
{
    /// <summary>
    /// The agent's OpenTracing tracer. It builds StandardRenmelorSpans, records each one at start
    /// in the span recorder, tells the span listeners, and carries span contexts in text maps
    /// through TextMapRenmelorSpanContextCodec.
    /// </summary>
    internal class RenmelorTracer : IRenmelorTracer
    {
        private static readonly TextMapRenmelorSpanContextCodec textMapCodec = new TextMapRenmelorSpanContextCodec();

        private readonly IList<IRenmelorSpanListener> spanListeners;

        /// <summary>
        /// The span order counter of the current async flow. ResetSpanCounter puts a fresh one
        /// into the flow, so concurrent requests count from their own root.
        /// </summary>
        private readonly AsyncLocal<StrongBox<long>> spanCounter = new AsyncLocal<StrongBox<long>>();

        /// <summary>
        /// The list is kept, not copied, so listeners registered into it later are told too. Null
        /// entries are skipped.
        /// </summary>
        public RenmelorTracer(IScopeManager scopeManager, IRenmelorSpanRecorder spanRecorder, List<IRenmelorSpanListener> spanListeners)
        {
            if (scopeManager == null)
            {
                throw new ArgumentNullException(nameof(scopeManager));
            }
            if (spanRecorder == null)
            {
                throw new ArgumentNullException(nameof(spanRecorder));
            }
            this.ScopeManager = scopeManager;
            this.SpanRecorder = spanRecorder;
            this.spanListeners = spanListeners ?? new List<IRenmelorSpanListener>();
        }

        public IScopeManager ScopeManager { get; }

        public IRenmelorSpanRecorder SpanRecorder { get; }

        /// <summary>
        /// The span of the active scope in the current flow, or null.
        /// </summary>
        public ISpan ActiveSpan
        {
            get
            {
                IScope active = ScopeManager.Active;
                return active != null ? active.Span : null;
            }
        }

        public ISpanBuilder BuildSpan(string operationName)
        {
            return new RenmelorSpanBuilder(this, operationName);
        }

        /// <summary>
        /// Writes the context's ids and baggage into a text-map carrier (for example
        /// new TextMapInjectAdapter(headers)). A null context writes nothing. Any carrier other
        /// than an ITextMap throws NotSupportedException.
        /// </summary>
        public void Inject<TCarrier>(ISpanContext spanContext, IFormat<TCarrier> format, TCarrier carrier)
        {
            if (spanContext == null)
            {
                return;
            }
            ITextMap textMap = carrier as ITextMap;
            if (textMap == null)
            {
                throw new NotSupportedException("Only text map carriers are supported, not " + (carrier == null ? "null" : carrier.GetType().FullName));
            }
            IRenmelorSpanContext renmelorContext = spanContext as IRenmelorSpanContext;
            if (renmelorContext == null)
            {
                renmelorContext = new StandardRenmelorSpanContext(spanContext.TraceId, null, spanContext.SpanId, null);
            }
            textMapCodec.inject(renmelorContext, textMap);
        }

        /// <summary>
        /// Reads a context from a text-map carrier (for example
        /// new TextMapExtractAdapter(headers)). Always returns a StandardRenmelorSpanContext
        /// (also an IRenmelorSpanContext); its ids are null when the carrier held none. Pass it
        /// to AsChildOf: a context without a trace id starts a new trace. Any carrier other than
        /// an ITextMap throws NotSupportedException.
        /// </summary>
        public ISpanContext Extract<TCarrier>(IFormat<TCarrier> format, TCarrier carrier)
        {
            ITextMap textMap = carrier as ITextMap;
            if (textMap == null)
            {
                throw new NotSupportedException("Only text map carriers are supported, not " + (carrier == null ? "null" : carrier.GetType().FullName));
            }
            return textMapCodec.extract(textMap);
        }

        /// <summary>
        /// Starts a fresh span order counter in the current flow: the next span built in this
        /// flow gets order 0. Call it in the flow that runs the invocation or request, before its
        /// root span is built (not inside an awaited async method, whose change would not flow
        /// back to the caller).
        /// </summary>
        public void ResetSpanCounter()
        {
            spanCounter.Value = new StrongBox<long>(0);
        }

        private long NextSpanOrder()
        {
            StrongBox<long> counter = spanCounter.Value;
            if (counter == null)
            {
                counter = new StrongBox<long>(0);
                spanCounter.Value = counter;
            }
            return Interlocked.Increment(ref counter.Value) - 1;
        }

        private StandardRenmelorSpan StartSpan(string operationName, ISpanContext explicitParent)
        {
            ISpanContext parent = HasTraceId(explicitParent) ? explicitParent : null;
            if (parent == null)
            {
                ISpan activeSpan = ActiveSpan;
                if (activeSpan != null && HasTraceId(activeSpan.Context))
                {
                    parent = activeSpan.Context;
                }
            }

            string traceId;
            string transactionId;
            string parentSpanId = null;
            IEnumerable<KeyValuePair<string, string>> baggage = null;
            if (parent != null)
            {
                traceId = parent.TraceId;
                parentSpanId = string.IsNullOrEmpty(parent.SpanId) ? null : parent.SpanId;
                IRenmelorSpanContext renmelorParent = parent as IRenmelorSpanContext;
                transactionId = renmelorParent != null ? renmelorParent.TransactionId : null;
                if (string.IsNullOrEmpty(transactionId))
                {
                    transactionId = Guid.NewGuid().ToString();
                }
                if (renmelorParent != null)
                {
                    baggage = renmelorParent.BaggageItems;
                }
            }
            else
            {
                traceId = Guid.NewGuid().ToString();
                transactionId = Guid.NewGuid().ToString();
            }

            StandardRenmelorSpan span = new StandardRenmelorSpan(
                spanListeners,
                operationName,
                traceId,
                transactionId,
                Guid.NewGuid().ToString(),
                parentSpanId,
                NextSpanOrder(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                baggage);

            SpanRecorder.Add(span);
            span.NotifyListeners(StandardRenmelorSpan.SpanEvent.Started);
            return span;
        }

        private static bool HasTraceId(ISpanContext context)
        {
            return context != null && !string.IsNullOrEmpty(context.TraceId);
        }

        /// <summary>
        /// Builds one span. Its parent is the context given to AsChildOf, else the active span's
        /// context; a context without a trace id counts as none. A child takes its parent's trace
        /// and transaction ids, baggage, and records the parent's span id; a root gets new trace
        /// and transaction ids. Every span gets a new span id and the next order number of the
        /// flow.
        /// </summary>
        private sealed class RenmelorSpanBuilder : ISpanBuilder
        {
            private readonly RenmelorTracer tracer;
            private readonly string operationName;
            private ISpanContext parent;

            internal RenmelorSpanBuilder(RenmelorTracer tracer, string operationName)
            {
                this.tracer = tracer;
                this.operationName = operationName;
            }

            public ISpanBuilder AsChildOf(ISpanContext parent)
            {
                this.parent = parent;
                return this;
            }

            /// <summary>
            /// Creates and starts the span (start time now), records it and tells the listeners;
            /// it does not make it active.
            /// </summary>
            public ISpan Start()
            {
                return tracer.StartSpan(operationName, parent);
            }

            /// <summary>
            /// Start(), then activates the span in the scope manager. With finishSpanOnDispose
            /// false, disposing the scope leaves the span open.
            /// </summary>
            public IScope StartActive(bool finishSpanOnDispose)
            {
                return tracer.ScopeManager.Activate(Start(), finishSpanOnDispose);
            }
        }
    }
}
