using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using OpenTracing;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Core.Model;
using Renmelor.Agent.Trace.Model;

namespace Renmelor.Agent.Trace.Span
{
    /// <summary>
    /// The span the Renmelor tracer creates and reports. Its monitoring id is its span id. The
    /// DataMember fields form the payload; the listeners, the baggage and the finished flag stay
    /// out of it.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BaseStandardMonitoringData))]
    public class StandardRenmelorSpan : BaseStandardMonitoringData, IRenmelorMutableSpan
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(StandardRenmelorSpan));

        [DataMember]
        protected string traceId;
        [DataMember]
        protected string transactionId;
        [DataMember]
        protected string spanId;
        [DataMember]
        protected string parentSpanId;
        [DataMember]
        protected long spanOrder;
        [DataMember]
        protected string domainName;
        [DataMember]
        protected string className;
        [DataMember]
        protected string operationName;
        [DataMember]
        protected string serviceName;
        [DataMember]
        protected long startTimestamp;
        [DataMember]
        protected long finishTimestamp;
        [DataMember]
        protected long duration;
        [DataMember]
        protected Dictionary<string, object> tags;

        private readonly object tagLock = new object();

        /// <summary>
        /// The tracer's listener list itself (not a copy), so listeners registered later are told
        /// too. Null for a span built outside the tracer.
        /// </summary>
        private readonly IList<IRenmelorSpanListener> listeners;

        /// <summary>
        /// Baggage inherited from the parent context, carried by this span's context.
        /// </summary>
        private readonly IEnumerable<KeyValuePair<string, string>> parentBaggage;

        private StandardRenmelorSpanContext context;

        private int finished;

        internal StandardRenmelorSpan(
            IList<IRenmelorSpanListener> listeners,
            string operationName,
            string traceId,
            string transactionId,
            string spanId,
            string parentSpanId,
            long spanOrder,
            long startTimestamp,
            IEnumerable<KeyValuePair<string, string>> parentBaggage) : base(MonitoringSupport.GetApplicationInfo())
        {
            this.type = "Span";
            this.tags = new Dictionary<string, object>();
            this.listeners = listeners;
            this.operationName = operationName;
            this.traceId = traceId;
            this.transactionId = transactionId;
            this.spanId = spanId;
            this.parentSpanId = parentSpanId;
            this.spanOrder = spanOrder;
            this.startTimestamp = startTimestamp;
            this.parentBaggage = parentBaggage;
            SetId(spanId);
        }

        /// <summary>
        /// The context children and injected headers take: this span's trace, transaction and
        /// span ids plus the baggage inherited from the parent. Rebuilt when an id changes;
        /// baggage set on it is kept across that.
        /// </summary>
        public ISpanContext Context
        {
            get
            {
                StandardRenmelorSpanContext current = context;
                if (current == null
                    || current.TraceId != traceId
                    || current.TransactionId != transactionId
                    || current.SpanId != spanId)
                {
                    IEnumerable<KeyValuePair<string, string>> baggage = current != null ? current.BaggageItems : parentBaggage;
                    current = new StandardRenmelorSpanContext(traceId, transactionId, spanId, baggage);
                    context = current;
                }
                return current;
            }
        }

        public string GetTraceId()
        {
            return traceId;
        }

        public string GetTransactionId()
        {
            return transactionId;
        }

        public string GetSpanId()
        {
            return spanId;
        }

        public string GetParentSpanId()
        {
            return parentSpanId;
        }

        public long GetSpanOrder()
        {
            return spanOrder;
        }

        public string GetOperationName()
        {
            return operationName;
        }

        public string GetServiceName()
        {
            return serviceName;
        }

        public string GetClassName()
        {
            return className;
        }

        public string GetDomainName()
        {
            return domainName;
        }

        public long GetStartTimestamp()
        {
            return startTimestamp;
        }

        public long GetFinishTimestamp()
        {
            return finishTimestamp;
        }

        public long GetDuration()
        {
            return duration;
        }

        /// <summary>
        /// The tag's value when it is present and of type T; otherwise default(T) (null for
        /// reference types), never an exception.
        /// </summary>
        public T GetTag<T>(string name)
        {
            if (name == null)
            {
                return default(T);
            }
            lock (tagLock)
            {
                object value;
                if (tags != null && tags.TryGetValue(name, out value) && value is T)
                {
                    return (T)value;
                }
            }
            return default(T);
        }

        /// <summary>
        /// The span's own tag map (not a copy).
        /// </summary>
        public Dictionary<string, object> GetTags()
        {
            lock (tagLock)
            {
                if (tags == null)
                {
                    tags = new Dictionary<string, object>();
                }
                return tags;
            }
        }

        /// <summary>
        /// Sets or replaces a tag. Tags may still be set after the span is finished.
        /// </summary>
        public IRenmelorSpan SetTag(string name, object value)
        {
            if (name == null)
            {
                return this;
            }
            lock (tagLock)
            {
                if (tags == null)
                {
                    tags = new Dictionary<string, object>();
                }
                tags[name] = value;
            }
            return this;
        }

        public ISpan SetTag(string key, string value)
        {
            SetTag(key, (object)value);
            return this;
        }

        /// <summary>
        /// Stores the caller's dictionary itself; null leaves an empty map.
        /// </summary>
        public IRenmelorSpan SetTags(Dictionary<string, object> tags)
        {
            lock (tagLock)
            {
                this.tags = tags ?? new Dictionary<string, object>();
            }
            return this;
        }

        public IRenmelorSpan RemoveTag(string name)
        {
            if (name == null)
            {
                return this;
            }
            lock (tagLock)
            {
                if (tags != null)
                {
                    tags.Remove(name);
                }
            }
            return this;
        }

        /// <summary>
        /// Tags "error" = true, "error.kind" = the exception's full type name, "error.message" =
        /// its message and, when it was thrown, "error.stack" = its stack trace. A null exception
        /// changes nothing.
        /// </summary>
        public void TagError(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            SetTag("error", true);
            SetTag("error.kind", exception.GetType().FullName);
            SetTag("error.message", exception.Message);
            if (exception.StackTrace != null)
            {
                SetTag("error.stack", exception.StackTrace);
            }
        }

        public ISpan SetOperationName(string operationName)
        {
            this.operationName = operationName;
            return this;
        }

        public IRenmelorSpan SetTraceId(string traceId)
        {
            this.traceId = traceId;
            return this;
        }

        public IRenmelorSpan SetTransactionId(string transactionId)
        {
            this.transactionId = transactionId;
            return this;
        }

        /// <summary>
        /// Also sets the monitoring id, which is always the span id.
        /// </summary>
        public IRenmelorSpan SetSpanId(string spanId)
        {
            this.spanId = spanId;
            SetId(spanId);
            return this;
        }

        public IRenmelorSpan SetServiceName(string serviceName)
        {
            this.serviceName = serviceName;
            return this;
        }

        public IRenmelorSpan SetClassName(string className)
        {
            this.className = className;
            return this;
        }

        public IRenmelorSpan SetDomainName(string domainName)
        {
            this.domainName = domainName;
            return this;
        }

        public IRenmelorSpan SetStartTimestamp(long startTimestamp)
        {
            this.startTimestamp = startTimestamp;
            if (finishTimestamp > 0)
            {
                duration = finishTimestamp - startTimestamp;
            }
            return this;
        }

        /// <summary>
        /// Sets the finish time (ms) and the duration. It does not finish the span: a later
        /// Finish keeps this time and tells the listeners.
        /// </summary>
        public IRenmelorSpan SetFinishTimestamp(long finishTimestamp)
        {
            this.finishTimestamp = finishTimestamp;
            this.duration = finishTimestamp - startTimestamp;
            return this;
        }

        /// <summary>
        /// Tells the listeners that the instrumentation has set the span's initial tags.
        /// </summary>
        public void InitCompleted()
        {
            NotifyListeners(SpanEvent.InitCompleted);
        }

        public void Finish()
        {
            Finish(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Only the first call counts: it sets the finish time (unless SetFinishTimestamp already
        /// set one) and the duration, and tells the listeners. Later calls do nothing. The span
        /// stays in the recorder, so it is still reported.
        /// </summary>
        public void Finish(DateTimeOffset finishTimestamp)
        {
            if (Interlocked.Exchange(ref finished, 1) != 0)
            {
                return;
            }
            if (this.finishTimestamp <= 0)
            {
                this.finishTimestamp = finishTimestamp.ToUnixTimeMilliseconds();
            }
            this.duration = this.finishTimestamp - this.startTimestamp;
            NotifyListeners(SpanEvent.Finished);
        }

        internal enum SpanEvent
        {
            Started,
            InitCompleted,
            Finished
        }

        /// <summary>
        /// Calls every (non-null) listener; a listener's exception is logged and swallowed.
        /// </summary>
        internal void NotifyListeners(SpanEvent spanEvent)
        {
            if (listeners == null)
            {
                return;
            }
            IRenmelorSpanListener[] snapshot;
            try
            {
                lock (listeners)
                {
                    if (listeners.Count == 0)
                    {
                        return;
                    }
                    snapshot = new IRenmelorSpanListener[listeners.Count];
                    listeners.CopyTo(snapshot, 0);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "<Trace> Could not read the span listeners");
                return;
            }
            foreach (IRenmelorSpanListener listener in snapshot)
            {
                if (listener == null)
                {
                    continue;
                }
                try
                {
                    switch (spanEvent)
                    {
                        case SpanEvent.Started:
                            listener.OnSpanStarted(this);
                            break;
                        case SpanEvent.InitCompleted:
                            listener.OnSpanInitCompleted(this);
                            break;
                        case SpanEvent.Finished:
                            listener.OnSpanFinished(this);
                            break;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "<Trace> Span listener " + listener.GetType().FullName + " failed on " + spanEvent);
                }
            }
        }
    }
}
