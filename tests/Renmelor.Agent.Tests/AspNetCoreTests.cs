/*
 * Runs the ASP.NET Core example app as its own process and checks what the agent inside it reports
 * to the fixture's collector. AspNetCoreApp works out the app's path from the test output
 * directory and starts it on a free local port with its own API key. It then polls /hello until
 * the app answers. Each test calls Send, which issues one GET with optional headers and then polls
 * the collector for items under that key until the request's Invocation arrives. Send sorts those
 * items into the root span, its child spans and its logs. The tests then check tags, shared ids,
 * error reporting, adoption of caller headers and the separation of concurrent requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    /// <summary>
    /// The built examples/AspNetCore app, started once for AspNetCoreTests as the README starts
    /// it, reporting to the fixture's collector with an API key of its own.
    /// </summary>
    public sealed class AspNetCoreApp : IDisposable
    {
        /// <summary>
        /// One static client serves both the readiness polling and every test's request. The
        /// 20-second timeout bounds each call to an app that does not answer.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Holds the app's stdout and stderr lines. It is locked because the redirect handlers
        /// append from their own threads, and the text is read when startup fails.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        /// <summary>
        /// A fresh key per run lets Send pick this app's reports out of everything else the shared
        /// collector holds.
        /// </summary>
        public string ApiKey { get; } = "asp-" + Guid.NewGuid().ToString("N");

        public string Url { get; private set; }

        public void Start(AgentFixture fixture)
        {
            // Each test's constructor calls Start, so this early return keeps a single app process
            // for the whole class.
            if (process != null)
            {
                return;
            }
            // The example's output sits beside the tests' own: <repo>/<dir>/bin/<Configuration>/<tfm>.
            var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // With a base directory of <repo>/tests/<project>/bin/<Configuration>/<tfm>, the five
            // ".." steps climb from <tfm> to <repo>. The example's own bin path reuses the same
            // configuration and framework folder names.
            string dll = Path.GetFullPath(Path.Combine(tfm.FullName, "..", "..", "..", "..", "..", "examples", "AspNetCore",
                "bin", tfm.Parent.Name, tfm.Name, "Renmelor.Agent.Examples.AspNetCore.dll"));
            // The app is told to listen on this port through --urls, so Url is the base that both
            // the polling and Send use.
            Url = "http://127.0.0.1:" + AgentFixture.FreePort();
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A plain web app: not the Lambda runtime environment the fixture sets for the Lambda tests.
            foreach (string name in start.Environment.Keys.Where(k => k.StartsWith("AWS_LAMBDA_")).ToList())
            {
                // The keys were copied by ToList first, because removing entries while enumerating
                // the live key collection would fail.
                start.Environment.Remove(name);
            }
            // These variables give the app the key that Send filters on, and send its reports to
            // the fixture's collector.
            start.Environment["renmelor_agent_apiKey"] = ApiKey;
            start.Environment["renmelor_agent_report_rest_baseUrl"] = fixture.CollectorUrl;
            process = Process.Start(start);
            // Both streams feed one buffer, so a startup failure shows the app's output in the
            // order it arrived.
            DataReceivedEventHandler keep = (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A refused connection lands in the catch and the loop retries. Any HTTP answer, even
            // an error status, ends the wait, because GetAsync does not throw on status codes.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    Http.GetAsync(Url + "/hello").GetAwaiter().GetResult().Dispose();
                    return;
                }
                catch (HttpRequestException)
                {
                }
                // If the app exits early, the wait fails at once rather than waiting out the
                // deadline. The lock stops the handlers from appending while the message is built.
                if (process.HasExited || DateTime.UtcNow > deadline)
                {
                    lock (output)
                    {
                        throw new InvalidOperationException(dll + " did not answer at " + Url + ":\n" + output);
                    }
                }
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through dotnet. The null-conditional
            // calls cover an app that never started.
            process?.Kill(true);
            process?.WaitForExit(5000);
            process?.Dispose();
        }
    }

    /// <summary>
    /// The collection shares the AgentFixture and its collector with the other agent tests, and
    /// xUnit does not run tests of one collection in parallel.
    /// </summary>
    [Collection(AgentCollection.Name)]
    public class AspNetCoreTests : IClassFixture<AspNetCoreApp>
    {
        private readonly AgentFixture fixture;
        private readonly AspNetCoreApp app;

        public AspNetCoreTests(AgentFixture fixture, AspNetCoreApp app)
        {
            this.fixture = fixture;
            this.app = app;
            app.Start(fixture);
        }

        [Fact]
        public void CallIsReportedAsRootSpanWithItsHttpChildSpanAndInvocation()
        {
            // CollectorUrl ends with a slash, so the app calls <collector>/items and that outgoing
            // call's span carries the path /items.
            Request request = Send("/call?url=" + fixture.CollectorUrl + "items");

            Assert.Equal(HttpStatusCode.OK, request.Status);
            // The trace id here comes from the response header, so this ties the HTTP answer to
            // the reported root span.
            Assert.Equal(Text(request.Root, "traceId"), request.TraceId);
            Assert.Equal("GET", Tag(request.Root, "http.method"));
            Assert.Equal("/call", Tag(request.Root, "http.path"));
            Assert.Equal("127.0.0.1", Tag(request.Root, "http.host"));
            Assert.Equal("200", Tag(request.Root, "http.status_code"));
            JsonElement child = Assert.Single(request.Children);
            Assert.Equal("/items", Tag(child, "http.path"));
            // One transaction id runs through the root, its child and the invocation.
            Assert.Equal(Text(request.Root, "transactionId"), Text(child, "transactionId"));
            Assert.Equal(Text(request.Root, "transactionId"), Text(request.Invocation, "transactionId"));
            Assert.False(request.Invocation.GetProperty("erroneous").GetBoolean());
        }

        [Fact]
        public void HelloLogCarriesItsRequestIdsAfterItsScope()
        {
            Request request = Send("/hello");

            // Of this trace's logs, exactly one may carry the scope text and message.
            JsonElement log = Assert.Single(request.Logs, item => Text(item, "logMessage").Contains("hello scope: Saying hello"));
            Assert.Equal(Text(request.Root, "transactionId"), Text(log, "transactionId"));
            Assert.Equal(Text(request.Root, "spanId"), Text(log, "spanId"));
        }

        [Fact]
        public void FailIsReportedErroneousWithItsExceptionAndAnswered500()
        {
            // A request that threw comes back without the trace header, so Send finds this request
            // by its /fail root span instead.
            Request request = Send("/fail");

            Assert.Equal(HttpStatusCode.InternalServerError, request.Status);
            Assert.True(request.Invocation.GetProperty("erroneous").GetBoolean());
            Assert.Equal("System.InvalidOperationException", Text(request.Invocation, "errorType"));
            Assert.Equal("This endpoint always fails", Text(request.Invocation, "errorMessage"));
            Assert.Equal("500", Tag(request.Root, "http.status_code"));
        }

        [Fact]
        public void CallerHeadersPutTheRequestIntoTheCallersTrace()
        {
            // A random trace id keeps this trace apart from every other trace in the shared
            // collector.
            string traceId = Guid.NewGuid().ToString();
            Request request = Send("/hello", ("x-renmelor-trace-id", traceId), ("x-renmelor-transaction-id", "caller-transaction"),
                ("x-renmelor-span-id", "caller-span"));

            Assert.Equal(traceId, request.TraceId);
            Assert.Equal("caller-span", Text(request.Root, "parentSpanId"));
            Assert.Equal("caller-transaction", Text(request.Root, "transactionId"));
            // The caller's span also appears among the invocation's incoming trace links.
            Assert.Contains("caller-span", request.Invocation.GetProperty("incomingTraceLinks").EnumerateArray().Select(e => e.GetString()));
        }

        [Fact]
        public async Task ConcurrentRequestsKeepTheirSpansAndLogsApart()
        {
            // The called server answers only when both calls have arrived, so both requests are in
            // flight at once.
            int port = AgentFixture.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Send blocks on the HTTP call and on its polling, so Task.Run starts both
                // requests before the listener accepts anything.
                Task<Request> one = Task.Run(() => Send("/call?url=http://127.0.0.1:" + port + "/one"));
                Task<Request> two = Task.Run(() => Send("/call?url=http://127.0.0.1:" + port + "/two"));
                var calls = new List<HttpListenerContext>();
                // Each request's outgoing call waits unanswered in the listener. Getting both
                // contexts within 20 seconds proves both requests were open at the same time.
                for (int i = 0; i < 2; i++)
                {
                    Task<HttpListenerContext> call = listener.GetContextAsync();
                    Assert.True(call.Wait(TimeSpan.FromSeconds(20)), "the two requests were not in flight at once");
                    calls.Add(call.Result);
                }
                // Closing the responses only now releases both calls together, with the listener's
                // default status of 200.
                calls.ForEach(call => call.Response.Close());

                var requestIds = new HashSet<string>();
                foreach ((Request request, string path) in new[] { (await one, "/one"), (await two, "/two") })
                {
                    Assert.Equal(HttpStatusCode.OK, request.Status);
                    JsonElement child = Assert.Single(request.Children);
                    Assert.Equal(path, Tag(child, "http.path"));
                    // Every item in each trace must share that request's transaction id, and every
                    // log must carry that request's root span id.
                    Assert.All(request.Items, item => Assert.Equal(Text(request.Root, "transactionId"), Text(item, "transactionId")));
                    Assert.All(request.Logs, log => Assert.Equal(Text(request.Root, "spanId"), Text(log, "spanId")));
                    // ASP.NET Core's own scope names the request each message was logged in.
                    string requestId = Assert.Single(request.Logs.Select(log => Regex.Match(Text(log, "logMessage"), @"RequestId:(\w+:\w+)").Groups[1].Value).Distinct());
                    // The set must not already hold the id from the other request; if it does, the
                    // two requests' logs were mixed.
                    Assert.True(requestIds.Add(requestId), "both requests' logs carry the ids of " + requestId);
                }
            }
        }

        /// <summary>One request to the app and what the collector received for it.</summary>
        private class Request
        {
            public HttpStatusCode Status;
            public string TraceId;
            /// <summary>
            /// Every collector item under this app's key whose traceId equals the request's trace
            /// id.
            /// </summary>
            public List<JsonElement> Items;
            public JsonElement Root;
            public JsonElement Invocation;
            public List<JsonElement> Children;
            public List<JsonElement> Logs;
        }

        /// <summary>
        /// Sends one GET with the given headers, records the status and the trace header, then
        /// polls the collector and splits the request's items into invocation, root, children and
        /// logs.
        /// </summary>
        private Request Send(string pathAndQuery, params (string Name, string Value)[] headers)
        {
            var request = new Request();
            using (var message = new HttpRequestMessage(HttpMethod.Get, app.Url + pathAndQuery))
            {
                foreach ((string name, string value) in headers)
                {
                    message.Headers.Add(name, value);
                }
                using (HttpResponseMessage response = AspNetCoreApp.Http.SendAsync(message).GetAwaiter().GetResult())
                {
                    request.Status = response.StatusCode;
                    IEnumerable<string> traceIds;
                    // Single throws if the header repeats. A missing header leaves null, which the
                    // polling below resolves by path.
                    request.TraceId = response.Headers.TryGetValues("x-renmelor-trace-id", out traceIds) ? traceIds.Single() : null;
                }
            }
            // The reports are sent as the request ends; wait until its invocation is there. Kestrel
            // drops the headers of a response to a request that threw: such a request is found by
            // its path, which only one request of the class takes.
            string path = pathAndQuery.Split('?')[0];
            // Polls every 100 ms for up to 10 seconds. After the deadline the loop stops with
            // whatever has arrived, and the assertions below report what is missing.
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
            {
                List<JsonElement> items = fixture.Items(app.ApiKey);
                // The ?? short-circuits, so the lookup by path runs only when the response had no
                // trace header. SingleOrDefault throws if two spans under the key share that
                // operation name.
                string traceId = request.TraceId ?? items.Where(item => Text(item, "type") == "Span" && Text(item, "operationName") == path)
                    .Select(item => Text(item, "traceId")).SingleOrDefault();
                // Until a trace id is known, the list stays empty and polling continues.
                request.Items = items.Where(item => traceId != null && Text(item, "traceId") == traceId).ToList();
                if (request.Items.Any(item => Text(item, "type") == "Invocation") || DateTime.UtcNow > deadline)
                {
                    break;
                }
            }
            request.Invocation = Assert.Single(request.Items, item => Text(item, "type") == "Invocation");
            // The root is the span the invocation names by spanId, not just any span without a
            // parent.
            request.Root = Assert.Single(request.Items, item => Text(item, "type") == "Span" && Text(item, "spanId") == Text(request.Invocation, "spanId"));
            Assert.Equal(path, Text(request.Root, "operationName"));
            // Only direct children of the root are kept; deeper descendants are left out.
            request.Children = request.Items.Where(item => Text(item, "type") == "Span" && Text(item, "parentSpanId") == Text(request.Root, "spanId")).ToList();
            request.Logs = request.Items.Where(item => Text(item, "type") == "Log").ToList();
            return request;
        }

        /// <summary>
        /// Returns null for a missing or non-string property, so comparisons against a missing id
        /// give false instead of throwing.
        /// </summary>
        private static string Text(JsonElement item, string name)
        {
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// String tags come back unquoted, and other kinds as raw JSON, so a numeric 200 gives
        /// "200". GetProperty throws if the span has no tags object.
        /// </summary>
        private static string Tag(JsonElement span, string name)
        {
            JsonElement value;
            return span.GetProperty("tags").TryGetProperty(name, out value)
                ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText())
                : null;
        }
    }
}
