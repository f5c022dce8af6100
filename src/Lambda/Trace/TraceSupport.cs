/*
 * Owns the process-wide tracing objects. The static constructor loads at most one span listener
 * from configuration and builds a RenmelorTracer with async-local scopes, the standard span
 * recorder and that listener list. It registers the tracer as the OpenTracing global tracer and
 * creates a Reporter. TraceId, TransactionId and SpanId read the currently active span and return
 * null when none is active. Clear empties the span recorder and the reporter's reports.
 */
using OpenTracing;
using OpenTracing.Util;
using System;
using System.Collections.Generic;
using System.Text;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using Renmelor.Agent.Utils;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using System.Collections.Concurrent;

namespace Renmelor.Agent.Lambda.Trace
{
    internal static class TraceSupport
    {
        public static List<IRenmelorSpanListener> SpanListeners { get; set; }
        public static RenmelorTracer Tracer { get; }
        public static Reporter Reporter { get; set; }

        static TraceSupport()
        {
            SpanListeners = new List<IRenmelorSpanListener>();
            RegisterSpanListenersFromConfigurations();

            // The listener list is handed to the tracer here, so listeners must be loaded before
            // this line.
            Tracer = new RenmelorTracer(new AsyncLocalScopeManager(), new StandardRenmelorSpanRecorder(), SpanListeners);
            GlobalTracer.Register(Tracer);

            Reporter = new Reporter();
        }

        /// <summary>
        /// Reads the renmelor_agent_lambda_trace_span_listenerConfig environment variable, whose
        /// JSON needs a type entry and a config entry. An unset or empty variable leaves the list
        /// empty. Because this also runs during static initialisation, an exception thrown here
        /// surfaces as a TypeInitializationException on first use of TraceSupport.
        /// </summary>
        internal static void RegisterSpanListenersFromConfigurations()
        {
            // Clearing first means a later call replaces the listener rather than adding a second
            // one.
            SpanListeners.Clear();
            string spanListenerConfigStr = Environment.GetEnvironmentVariable("renmelor_agent_lambda_trace_span_listenerConfig");
            if (!string.IsNullOrEmpty(spanListenerConfigStr))
            {
                if (!spanListenerConfigStr.StartsWith("{"))
                {
                    // Assume it is gzip+base64 encoded
                    byte[] bytes = Convert.FromBase64String(spanListenerConfigStr);
                    spanListenerConfigStr = Encoding.UTF8.GetString(GzipUtils.Decompress(bytes));
                }

                IDictionary<string, object> spanListenerConfig = JsonUtils.GetDictionary(spanListenerConfigStr);
                string spanListenerType = spanListenerConfig["type"].ToString();
                // The short name is tried inside the Renmelor.Agent.Trace.Span namespace first.
                // Type.GetType without an assembly name searches only the calling assembly and the
                // core library, so a listener from another assembly needs an assembly-qualified
                // name. If neither lookup resolves, no listener is added.
                Type type = Type.GetType("Renmelor.Agent.Trace.Span." + spanListenerType);
                if (type == null)
                {
                    // Try it as full qualified name
                    type = Type.GetType(spanListenerType);
                }

                IDictionary<string, object> spanListenerConfigDict = JsonUtils.GetDictionary(spanListenerConfig["config"]);

                if (type != null)
                {
                    IRenmelorSpanListener spanListener = InstanceUtils.TryCreateInstance<IRenmelorSpanListener>(type, spanListenerConfigDict);
                    SpanListeners.Add(spanListener);
                }
            }
        }

        public static string TraceId
        {
            get
            {
                var activeSpan = Tracer.ActiveSpan;
                if (activeSpan != null)
                {
                    return activeSpan.Context.TraceId;
                }
                return null;
            }
        }

        public static string TransactionId
        {
            get
            {
                var activeSpan = Tracer.ActiveSpan;
                if (activeSpan != null)
                {
                    // The cast assumes every active span context comes from the Renmelor tracer.
                    return ((IRenmelorSpanContext)activeSpan.Context).TransactionId;
                }
                return null;
            }
        }

        public static string SpanId
        {
            get
            {
                var activeSpan = Tracer.ActiveSpan;
                if (activeSpan != null)
                {
                    return activeSpan.Context.SpanId;
                }
                return null;
            }
        }

        public static void ResetSpanCounter()
        {
            Tracer.ResetSpanCounter();
        }

        public static void Clear()
        {
            Tracer.SpanRecorder.Clear();
            Reporter.ClearReports();
        }
    }
}
