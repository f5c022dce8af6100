using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using OpenTracing;
using OpenTracing.Propagation;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace.Codec;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Wrapper.ASP
{
    /// <summary>
    /// The root span and the invocation record of an ASP.NET Core request, for ASPExecutor.
    /// The execution context's OriginalContext is the request's HttpContext.
    /// </summary>
    static class ASPExecutorUtil
    {
        public static readonly string APPLICATION_PLATFORM = "ASP.NET Core";
        public static readonly string CLASS_NAME = "ASP.NET-Core";
        public static readonly string DOMAIN_NAME = "API";
        public static readonly string TRIGGER_DOMAIN_NAME = "API";
        public static readonly string TRIGGER_CLASS_NAME = "HTTP";

        /// <summary>
        /// Key in HttpContext.Items under which HandleHttpRequest keeps the caller's span context
        /// for CreateSpan.
        /// </summary>
        private static readonly string PROPAGATED_SPAN_CONTEXT_KEY = "Renmelor.Agent.PropagatedSpanContext";

        private static readonly string HEADER_PREFIX = "x-renmelor-";

        private static readonly ILogger logger = Logger.GetLogger(typeof(ASPExecutorUtil));

        /// <summary>
        /// Reads the caller's span context from the x-renmelor-* request headers and keeps it in
        /// the request's items; the caller's span id becomes an incoming trace link.
        /// </summary>
        public static void HandleHttpRequest(ExecutionContext executionContext)
        {
            HttpContext httpContext = executionContext.OriginalContext as HttpContext;
            if (httpContext == null)
            {
                return;
            }
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in httpContext.Request.Headers)
            {
                if (header.Key.StartsWith(HEADER_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    headers[header.Key] = header.Value.ToString();
                }
            }
            if (headers.Count == 0)
            {
                return;
            }
            IRenmelorSpanContext spanContext;
            try
            {
                spanContext = TraceSupport.Tracer.Extract(BuiltinFormats.TextMap, new TextMapExtractAdapter(headers)) as IRenmelorSpanContext;
            }
            catch (Exception e)
            {
                logger.LogError(e, "<ASPExecutorUtil> Could not read the span context from the request headers");
                return;
            }
            if (spanContext == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(spanContext.TraceId))
            {
                httpContext.Items[PROPAGATED_SPAN_CONTEXT_KEY] = spanContext;
            }
            if (!string.IsNullOrEmpty(spanContext.SpanId))
            {
                InvocationTraceHelper.AddIncomingTraceLinks(new List<string>(1) { spanContext.SpanId });
            }
        }

        /// <summary>
        /// Starts the request's root span and makes it active, in the caller's trace when
        /// HandleHttpRequest found one. The query string is tagged only when skipRequest is false.
        /// </summary>
        public static StandardRenmelorSpan CreateSpan(ExecutionContext executionContext, bool skipRequest, bool finishSpanOnDispose)
        {
            HttpContext httpContext = executionContext.OriginalContext as HttpContext;
            HttpRequest request = executionContext.OriginalRequest as HttpRequest ?? httpContext?.Request;

            string path = request != null ? (request.PathBase + request.Path).Value : null;
            if (string.IsNullOrEmpty(path))
            {
                path = "/";
            }

            ISpanBuilder spanBuilder = TraceSupport.Tracer.BuildSpan(path);
            object propagatedSpanContext = null;
            if (httpContext != null && httpContext.Items.TryGetValue(PROPAGATED_SPAN_CONTEXT_KEY, out propagatedSpanContext)
                && propagatedSpanContext is ISpanContext parent && !string.IsNullOrEmpty(parent.TraceId))
            {
                spanBuilder = spanBuilder.AsChildOf(parent);
            }
            StandardRenmelorSpan rootSpan = (StandardRenmelorSpan)spanBuilder.StartActive(finishSpanOnDispose).Span;

            rootSpan.SetClassName(CLASS_NAME);
            rootSpan.SetDomainName(DOMAIN_NAME);
            if (request != null)
            {
                string host = request.Host.HasValue ? request.Host.Host : null;
                rootSpan.SetTag(HttpTags.METHOD, request.Method);
                rootSpan.SetTag(HttpTags.PATH, path);
                rootSpan.SetTag(HttpTags.HOST, host);
                rootSpan.SetTag(HttpTags.URL, (request.Host.HasValue ? request.Host.Value : "") + path);
                if (!skipRequest && request.QueryString.HasValue && request.QueryString.Value.Length > 1)
                {
                    rootSpan.SetTag(HttpTags.QUERY_PARAMS, request.QueryString.Value.Substring(1));
                }
            }
            rootSpan.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, TRIGGER_DOMAIN_NAME);
            rootSpan.SetTag(CommonTags.TRIGGER_CLASS_NAME, TRIGGER_CLASS_NAME);
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_DOMAIN_NAME, TRIGGER_DOMAIN_NAME);
            InvocationSupport.SetAgentTag(CommonTags.TRIGGER_CLASS_NAME, TRIGGER_CLASS_NAME);
            rootSpan.InitCompleted();
            return rootSpan;
        }

        /// <summary>
        /// Hands the trace id on to the caller in the x-renmelor-trace-id response header, so the
        /// caller can link its call to this request's trace. Headers can be set only until the
        /// response starts.
        /// </summary>
        public static void DelegateTraceId(ExecutionContext executionContext, StandardRenmelorSpan rootSpan)
        {
            HttpResponse response = executionContext.OriginalResponse as HttpResponse
                ?? (executionContext.OriginalContext as HttpContext)?.Response;
            if (response == null || rootSpan == null || string.IsNullOrEmpty(rootSpan.GetTraceId()))
            {
                return;
            }
            if (response.HasStarted)
            {
                logger.LogDebug("<ASPExecutorUtil> The response has started; the trace id is not handed on");
                return;
            }
            response.Headers[TextMapRenmelorSpanContextCodec._traceIDKey] = rootSpan.GetTraceId();
        }

        /// <summary>
        /// Finishes the root span at the finish time ASPExecutor set, tagged with the request's
        /// error if there was one.
        /// </summary>
        public static void OnFinishTrace(PluginContext pluginContext, ExecutionContext executionContext)
        {
            StandardRenmelorSpan rootSpan = executionContext.RootSpan;
            if (rootSpan == null)
            {
                return;
            }
            if (executionContext.Error != null)
            {
                rootSpan.TagError(executionContext.Error);
            }
            if (rootSpan.GetFinishTimestamp() > 0)
            {
                rootSpan.Finish(DateTimeOffset.FromUnixTimeMilliseconds(rootSpan.GetFinishTimestamp()));
            }
            else
            {
                rootSpan.Finish();
            }
        }

        /// <summary>
        /// The request's invocation record, with the root span's ids and start time.
        /// </summary>
        public static StandardInvocation CreateInvocation(ExecutionContext executionContext)
        {
            StandardRenmelorSpan rootSpan = executionContext.RootSpan;
            StandardInvocation invocation = new StandardInvocation(MonitoringSupport.GetApplicationInfo());
            invocation.SetTraceId(rootSpan != null ? rootSpan.GetTraceId() : executionContext.TraceId);
            invocation.SetTransactionId(rootSpan != null ? rootSpan.GetTransactionId() : executionContext.TransactionId);
            invocation.SetSpanId(rootSpan != null ? rootSpan.GetId() : executionContext.SpanId);
            invocation.SetApplicationPlatform(APPLICATION_PLATFORM);
            invocation.SetStartTimestamp(rootSpan != null ? rootSpan.GetStartTimestamp() : LambdaUtils.GetCurrentTimeinMillis());
            return invocation;
        }
    }
}
