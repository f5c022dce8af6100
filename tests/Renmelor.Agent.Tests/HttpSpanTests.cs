/*
 * Checks that HTTP calls a handler makes during an invocation are reported as child spans of the
 * root span, with their tags and the x-renmelor-* headers they send governed by the shared
 * TraceConfig, and that calls made outside an invocation record nothing. Each test instance starts
 * its own HttpListener on a free port, and Serve records the x-renmelor-* headers of every request
 * into a queue. The constructor copies the config into `saved`, and Dispose copies it back, so
 * settings a test changes do not carry over to the other tests in the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using OpenTracing;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    /// <summary>
    /// The example's Http handler (a GET, then a POST of {"from":"Function.Http"}) against a server
    /// that keeps the x-renmelor-* headers it gets and answers the status in "/status/N", else 200.
    /// </summary>
    [Collection(AgentCollection.Name)]
    public sealed class HttpSpanTests : IDisposable
    {
        private readonly AgentFixture fixture;
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// One dictionary is queued per request, in arrival order, and a request without such
        /// headers still queues an empty one. The queue is concurrent because Serve fills it on a
        /// pool thread while the test reads it.
        /// </summary>
        private readonly ConcurrentQueue<Dictionary<string, string>> received = new ConcurrentQueue<Dictionary<string, string>>();
        /// <summary>
        /// The tests change this object in place and expect the agent to act on the new values.
        /// </summary>
        private readonly TraceConfig config = RenmelorConfigProvider.GetRenmelorConfig().TraceConfig;
        private readonly TraceConfig saved = new TraceConfig();
        private readonly int port = AgentFixture.FreePort();

        public HttpSpanTests(AgentFixture fixture)
        {
            this.fixture = fixture;
            // The snapshot must be taken before any test changes the config.
            Copy(config, saved);
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The loop is not awaited; it ends when Dispose closes the listener and
            // GetContextAsync throws.
            Task.Run(Serve);
        }

        [Theory]
        [InlineData(false, false, 200, false, false, null)]
        [InlineData(true, true, 404, false, false, "True")]
        [InlineData(false, false, 404, true, false, null)]
        [InlineData(false, false, 503, false, false, "True")]
        [InlineData(false, false, 503, false, true, null)]
        public void CallsInInvocationBecomeChildSpansOfTheRoot(bool injectionDisabled, bool bodyMasked, int status, bool off4xx, bool off5xx, string error)
        {
            config.HttpSpanContextInjectionDisable = injectionDisabled;
            config.HttpMaskRequestBody = bodyMasked;
            config.HttpSetErrorFor4xxResponseCodeDisable = off4xx;
            config.HttpSetErrorFor5xxResponseCodeDisable = off5xx;
            config.UrlDepth = 2;
            // With a limit of 5, the POST body {"from":"Function.Http"} is cut to {"fro.
            config.HttpRequestBodyMaxSize = 5;

            InvocationResult result = Invoke(port, "/status/" + status + "/c?x=1");

            Assert.Null(result.Exception);
            JsonElement root = result.Items.Single(i => Text(i, "type") == "Span" && Text(i, "parentSpanId") == null);
            List<JsonElement> spans = HttpSpans(result);
            foreach (JsonElement span in spans)
            {
                Assert.Equal(new[] { Text(root, "spanId"), "API", "127.0.0.1/status/" + status }, new[] { Text(span, "parentSpanId"), Text(span, "domainName"), Text(span, "operationName") });
                // The error tag is "True" only when the status falls in a class whose flag is off:
                // 404 with off4xx false, or 503 with off5xx false. A 200 response, a disabled
                // class, and a missing tag all give null.
                Assert.Equal(new[] { "127.0.0.1", "/status/" + status + "/c", "127.0.0.1:" + port + "/status/" + status + "/c", "x=1", status.ToString(), error },
                    new[] { "http.host", "http.path", "http.url", "http.query_params", "http.status_code", "error" }.Select(t => Tag(span, t)));
            }
            Assert.Equal(new[] { "GET", "POST" }, spans.Select(s => Tag(s, "http.method")));
            // Only the POST carries a body, so the GET's http.body tag is missing and Tag returns
            // null.
            Assert.Equal(new[] { null, bodyMasked ? null : "{\"fro" }, spans.Select(s => Tag(s, "http.body")));
            // At this point the queue holds the GET and then the POST. Each request carried its
            // own span's id, and with injection disabled both entries are null, which matches the
            // two-element array of nulls.
            Assert.Equal(injectionDisabled ? new string[2] : spans.Select(s => Text(s, "spanId")), received.Select(h => h.GetValueOrDefault("x-renmelor-span-id")));
            Assert.All(received, h => Assert.Equal(injectionDisabled ? null : Text(root, "traceId"), h.GetValueOrDefault("x-renmelor-trace-id")));

            // Outside an invocation: no span, no headers.
            int recorded = TraceSupport.Tracer.SpanRecorder.Get().Count;
            using (var client = new HttpClient())
            {
                // This synchronous call runs with no invocation in progress.
                client.Send(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/outside")).Dispose();
            }
            Assert.Equal(recorded, TraceSupport.Tracer.SpanRecorder.Get().Count);
            // Serve queues the headers before it closes the response, so by the time Send returns,
            // the last entry belongs to /outside.
            Assert.Empty(received.Last());
        }

        [Fact]
        public void RefusedConnectionFinishesTheSpanWithTheError()
        {
            // A fresh free port has no listener, so the connection is refused.
            InvocationResult result = Invoke(AgentFixture.FreePort(), "/refused");

            Assert.IsType<HttpRequestException>(result.Exception);
            JsonElement span = Assert.Single(HttpSpans(result));
            Assert.Equal("System.Net.Http.HttpRequestException", Tag(span, "error.kind"));
            // A non-zero finish timestamp shows the span was finished even though the request
            // threw.
            Assert.True(span.GetProperty("finishTimestamp").GetInt64() > 0);
        }

        // The request's span stays open for its response, but what follows in the same flow is again the root's.
        [Fact]
        public void RequestSpanIsNotLeftActive()
        {
            // Passing true finishes the root span when the scope is disposed.
            using (IScope root = TraceSupport.Tracer.BuildSpan("root").StartActive(true))
            {
                // Only the processor runs here; the request is never sent.
                new HttpOutProcessor(TraceSupport.Tracer).ProcessRequest(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/"));

                Assert.Same(root.Span, TraceSupport.Tracer.ActiveSpan);
            }
        }

        public void Dispose()
        {
            server.Close();
            Copy(saved, config);
        }

        /// <summary>
        /// Copies every public property by reflection. This is a shallow copy, so reference-typed
        /// values end up shared between the two objects.
        /// </summary>
        private static void Copy(TraceConfig from, TraceConfig to)
        {
            foreach (var property in typeof(TraceConfig).GetProperties())
            {
                property.SetValue(to, property.GetValue(from));
            }
        }

        private InvocationResult Invoke(int toPort, string pathAndQuery)
        {
            // The Http handler reads its target from the event's "url" field.
            return LambdaInvoker.Invoke(fixture, "Http", "{\"url\":\"http://127.0.0.1:" + toPort + pathAndQuery + "\"}");
        }

        private static List<JsonElement> HttpSpans(InvocationResult result)
        {
            // Keeps the order of result.Items, which puts GET before POST.
            return result.Items.Where(i => Text(i, "type") == "Span" && Text(i, "className") == "HTTP").ToList();
        }

        private async Task Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await server.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Names are lowercased so that lookups by "x-renmelor-span-id" work whatever case
                // the client sent.
                received.Enqueue(context.Request.Headers.AllKeys.Where(k => k.StartsWith("x-renmelor-", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(k => k.ToLowerInvariant(), k => context.Request.Headers[k]));
                // "/status/404/c" splits into "", "status", "404", "c", so the response is 404.
                // Paths such as "/" or "/outside" give a status of 200.
                string[] path = context.Request.Url.AbsolutePath.Split('/');
                context.Response.StatusCode = path[1] == "status" ? int.Parse(path[2]) : 200;
                context.Response.Close();
            }
        }


        private static string Tag(JsonElement span, string name)
        {
            // ToString returns the raw text of a number, so 404 comes back as "404", and a JSON
            // true comes back as "True".
            return span.GetProperty("tags").TryGetProperty(name, out JsonElement value) ? value.ToString() : null;
        }

        private static string Text(JsonElement item, string name)
        {
            // Returns null when the property is missing, is JSON null, or is not a string.
            return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
