/*
 * Records each outgoing HTTP call as a tracing span in steps tied together by the span id.
 * ProcessRequest starts a span from _tracer and tags it with the method, host, path, URL, query
 * and, for PUT, POST or PATCH, the body. It can inject the span context into the request headers,
 * names the operation after the host and a depth-limited path, and returns the span id with the
 * span still unfinished. ProcessResponse or ProcessError later finds that span through
 * _tracer.SpanRecorder by that id and finishes it, so the caller must pass them the id
 * ProcessRequest returned. HttpTags holds the tag keys and fixed names these spans use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using Amazon.Lambda.Core;
using OpenTracing;
using OpenTracing.Propagation;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Lambda.Instrumentation.HTTP
{
    static class HttpTags
    {
        public static readonly string CLASSNAME = "HTTP";
        public static readonly string DOMAIN_NAME = "API";

        public static readonly string OPERATION_NAME = "HTTPRequest";

        public static readonly String HOST = "http.host";
        public static readonly String URL = "http.url";
        public static readonly String PATH = "http.path";
        public static readonly String QUERY_PARAMS = "http.query_params";
        public static readonly String METHOD = "http.method";
        public static readonly String BODY = "http.body";
        public static readonly String STATUS_CODE = "http.status_code";
    }

    class HttpOutProcessor : IHttpOutProcesser
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(HttpOutProcessor));

        private RenmelorTracer _tracer;

        /// <summary>
        /// The parameterless constructor leaves _tracer null, and ProcessRequest, ProcessResponse
        /// and ProcessError all dereference it, so spans need the RenmelorTracer constructor.
        /// </summary>
        public HttpOutProcessor()
        {
        }


        public HttpOutProcessor(RenmelorTracer tracer)
        {
            _tracer = tracer;
        }

        public String ProcessRequest(HttpRequestMessage message)
        {
            IScope scope = _tracer.BuildSpan(HttpTags.OPERATION_NAME).StartActive(false);
            // The cast assumes _tracer builds StandardRenmelorSpan instances, whose class and
            // domain setters and InitCompleted are used below.
            StandardRenmelorSpan span = (StandardRenmelorSpan)scope.Span;

            // Any failure while tagging is only written to the Lambda log, so a malformed request
            // still yields a span id and the caller's HTTP call is not interrupted.
            try
            {
                span.SetClassName(HttpTags.CLASSNAME);
                span.SetDomainName(HttpTags.DOMAIN_NAME);
                span.SetTag(CommonTags.TOPOLOGY_VERTEX, true);
                span.SetTag(CommonTags.TRIGGER_DOMAIN_NAME, "API");
                span.SetTag(CommonTags.TRIGGER_CLASS_NAME, "AWS-Lambda");
                span.SetTag(HttpTags.METHOD, message.Method.Method);
                span.SetTag(CommonTags.OPERATION_TYPE, message.Method.Method);
                span.SetTag(HttpTags.PATH, message.RequestUri.AbsolutePath);
                span.SetTag(HttpTags.HOST, message.RequestUri.Host);
                // With a query, URL gets the address up to '?' minus its scheme, and QUERY_PARAMS
                // gets the query without its leading '?'. For scheme https, host h, path /a and
                // query ?x=1 this gives URL h/a and QUERY_PARAMS x=1. Without a query, the whole
                // absolute URI minus its scheme becomes URL.
                if (message.RequestUri.AbsoluteUri != null && !string.IsNullOrEmpty(message.RequestUri.Query))
                {
                    string uri = message.RequestUri.AbsoluteUri;
                    int queryIndex = uri.IndexOf("?");
                    if (queryIndex > 0)
                    {
                        span.SetTag(HttpTags.URL, removeHttpFromUrl(uri.Substring(0, queryIndex)));
                    }
                    span.SetTag(HttpTags.QUERY_PARAMS, message.RequestUri.Query.Substring(1));
                }
                else
                {
                    span.SetTag(HttpTags.URL, removeHttpFromUrl(message.RequestUri.AbsoluteUri));
                }

                // The trace links start with this span's own id; ProcessResponse may append an
                // upstream root trace id to the same list.
                List<String> links = new List<String>(2);
                links.Add(span.GetId());
                span.SetTag(CommonTags.TRACE_LINKS, links);

                // Injection writes into message.Headers, so it only reaches the server if the
                // request is sent after this call.
                if (!RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.HttpSpanContextInjectionDisable)
                {
                    //Span context injection
                    SpanContextInjection(span.Context, message.Headers); ;
                }

                // Body capture covers only PUT, POST and PATCH and is skipped when
                // HttpMaskRequestBody is set; a null or empty body adds no tag.
                if ((message.Method == HttpMethod.Put
                     || message.Method == HttpMethod.Post
                     || message.Method == HttpMethod.Patch)
                    && !RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.HttpMaskRequestBody
                )
                {
                    string body = GetHttpRequesBody(message);

                    if (!string.IsNullOrEmpty(body))
                    {
                        span.SetTag(HttpTags.BODY, body);
                    }
                }

                // The operation name is the host plus the path cut at UrlDepth segments;
                // ProcessResponse may still replace it from a response header.
                span.SetOperationName(GetNormalizedUrl(message.RequestUri.Host, message.RequestUri.AbsolutePath));

            }
            catch (Exception e)
            {
                LambdaLogger.Log(e.Message + " " + e.StackTrace);
            }
            // The span stays open until ProcessResponse or ProcessError, but not active.
            scope.Dispose();

            // InitCompleted sits outside the tagging catch: if it throws, the span is tagged with
            // the error and the exception reaches the caller.
            try
            {
                span.InitCompleted();
            }
            catch (Exception e)
            {
                span.TagError(e);
                throw e;
            }

            return span.GetId();
        }

        /// <summary>
        /// Reads the content synchronously by blocking on ReadAsStringAsync and cuts it to
        /// HttpRequestBodyMaxSize characters, logging an error when it does. With a maximum of 5,
        /// an 8-character body returns its first 5 characters. Any exception, including one from
        /// missing content, makes it return null.
        /// </summary>
        public string GetHttpRequesBody(HttpRequestMessage message)
        {
            try
            {
                int httpRequestBodyMaxSize = RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.HttpRequestBodyMaxSize;
                string content = message.Content.ReadAsStringAsync().Result;
                if (content.Length > httpRequestBodyMaxSize)
                {
                    logger.LogError("Request's body size bigger than allowed value. " +
                            "Increase renmelor_agent_trace_integrations_http_request_body_max_size to capture all of the request.");
                    return content.Substring(0, httpRequestBodyMaxSize);
                }
                else 
                {
                    return content;
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Builds the host plus the leading part of absolutePath and stops before the slash that
        /// would open segment UrlDepth + 1; a run of slashes counts once. For host h, path /a/b/c
        /// and depth 2, the slashes before a and b bring the count to 1 and 2, and the slash before
        /// c makes 3, so the result is h/a/b. An empty path, "/" or depth 0 gives the host alone.
        /// </summary>
        public string GetNormalizedUrl(string host, string absolutePath)
        {

            if (string.IsNullOrEmpty(absolutePath) || absolutePath == "/")
            {
                return host;
            }
            else
            {
                int traceUrlMaxDepth = RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.UrlDepth;
                System.Text.StringBuilder normalizedPathBuilder = new System.Text.StringBuilder();
                normalizedPathBuilder.Append(host);
                int slashCount = 0;
                // Any non-slash start value works; it only makes a leading slash count as the
                // first segment.
                char previousChar = char.Parse("m");
                for (int i = 0; i < absolutePath.Length; i++)
                {
                    char currentChar = absolutePath.ElementAt(i);
                    if (currentChar == '/' && !(previousChar == '/'))
                    {
                        slashCount++;
                    }

                    if (slashCount > traceUrlMaxDepth)
                    {
                        break;
                    }

                    normalizedPathBuilder.Append(currentChar);
                    previousChar = currentChar;
                }

                return normalizedPathBuilder.ToString();
            }
        }



        /// <summary>
        /// Removes every occurrence of either scheme prefix anywhere in the string, not only at the
        /// start.
        /// </summary>
        private string removeHttpFromUrl(string url)
        {
            return url.Replace("http://", "").Replace("https://", "");
        }


        /// <summary>
        /// Serialises the context in TextMap form through TraceSupport.Tracer, not _tracer, into a
        /// dictionary, then adds each entry to the request headers.
        /// </summary>
        private void SpanContextInjection(ISpanContext context, HttpRequestHeaders headers)
        {
            Dictionary<string, string> contextForInject = new Dictionary<string, string>();

            TraceSupport.Tracer
                .Inject(context, BuiltinFormats.TextMap, new TextMapInjectAdapter(contextForInject));

            contextForInject.Keys.ToList().ForEach(k => headers.Add(k, contextForInject[k]));
        }

        /// <summary>
        /// Finishes the span ProcessRequest started once a response arrives; a null id, or an id
        /// the recorder does not find, does nothing. The finish time is taken before the header
        /// work, so that work is not counted in the span's duration.
        /// </summary>
        public void ProcessResponse(HttpResponseMessage message, String spanId)
        {
            if (spanId == null)
            {
                return;
            }

            IRenmelorSpan span = _tracer.SpanRecorder.Find(spanId);
            DateTimeOffset timestamp = DateTimeOffset.Now;

            if (span != null)
            {
                try
                {
                    //Set Status Code
                    SetStatusCode(span, message);

                    if (message.Headers != null)
                    {
                        // Check if response is from API Gateway
                        if (message.Headers.Contains("x-amz-apigw-id") && span is StandardRenmelorSpan)
                        {
                            ((StandardRenmelorSpan)span).SetClassName("AWS-APIGateway");
                        }

                        // From the first X-Amzn-Trace-Id value containing Root=, this takes the
                        // ';'-separated part holding Root= and appends the text after its first
                        // '=' to the trace links, so Root=r1;Parent=p1 adds r1. If no value or
                        // part contains Root=, First throws; the catch below logs it, the
                        // resource-name step is skipped, and the span is still finished.
                        if (message.Headers.Contains("X-Amzn-Trace-Id"))
                        {
                            var amznTraceIdValues = message.Headers.GetValues("X-Amzn-Trace-Id");
                            if (amznTraceIdValues != null && amznTraceIdValues.Count() > 0)
                            {
                                String amznTraceIdValue = amznTraceIdValues.First(x => x.Contains("Root="));
                                if (!string.IsNullOrEmpty(amznTraceIdValue))
                                {
                                    amznTraceIdValue = amznTraceIdValue.Split(";").First(x => x.Contains("Root="));
                                    if(!string.IsNullOrEmpty(amznTraceIdValue))
                                    {
                                        int index = amznTraceIdValue.IndexOf("=");
                                        string rootTraceId = amznTraceIdValue.Substring(index + 1);
                                        List<string> traceLinks = span.GetTag<List<string>>(CommonTags.TRACE_LINKS);
                                        // The link list is recreated when the span lacks it, for
                                        // example when tagging in ProcessRequest stopped before
                                        // the links were set.
                                        if (traceLinks == null)
                                        {
                                            traceLinks = new List<string>(1);
                                            span.SetTag(CommonTags.TRACE_LINKS, traceLinks);
                                        }
                                        traceLinks.Add(rootTraceId);
                                    }
                                }
                            }
                        }

                        // A resource-name header in the response overrides the URL-based operation
                        // name.
                        if (message.Headers.Contains(LambdaUtils.RESOURCE_NAME_HEADER))
                        {
                            string resourceName = message.Headers.GetValues(LambdaUtils.RESOURCE_NAME_HEADER).FirstOrDefault();
                            span.SetOperationName(resourceName);
                        }
                    }

                }
                catch (Exception e)
                {
                    LambdaLogger.Log(e.Message + " " + e.StackTrace);
                }

                // As with InitCompleted, a Finish failure is tagged on the span and rethrown to
                // the caller.
                try
                {
                    span.Finish(timestamp);
                }
                catch (Exception e)
                {
                    span.TagError(e);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Tags an error for 4xx or 5xx codes unless the matching disable flag is set, and records
        /// the numeric status in every case. With 4xx errors enabled, 404 adds an
        /// HttpRequestException carrying the reason phrase plus status tag 404; 302 gets only the
        /// status tag.
        /// </summary>
        public void SetStatusCode(IRenmelorSpan span, HttpResponseMessage message)
        {
            int statusCode = (int)message.StatusCode;
            if ((statusCode >= 400 && statusCode <= 499 && !RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.HttpSetErrorFor4xxResponseCodeDisable)
                  || (statusCode >= 500 && statusCode <= 599 && !RenmelorConfigProvider.GetRenmelorConfig().TraceConfig.HttpSetErrorFor5xxResponseCodeDisable))
            {
                span.TagError(new HttpRequestException(message.ReasonPhrase));
            }
            span.SetTag(HttpTags.STATUS_CODE, (int)message.StatusCode);
        }

        private Exception GetException(HttpResponseMessage message)
        {
            try
            {
                message.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                return e;
            }

            return null;
        }

        /// <summary>
        /// Finishes the span of a request that failed without a response and tags it with the
        /// exception; a null or unknown id is ignored.
        /// </summary>
        public void ProcessError(Exception exception, String spanId)
        {
            if (spanId == null)
            {
                return;
            }

            IRenmelorSpan span = _tracer.SpanRecorder.Find(spanId);
            if (span != null)
            {
                span.Finish();
                span.TagError(exception);
            }
        }
    }
}
