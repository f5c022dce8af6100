/*
 * Checks what the agent posts to its REST collector, using a local HttpListener that records each
 * POST. Three Echo invocations run in turn: the first and third report to the recorder, while the
 * second reports to a free port where nothing listens. The test expects two posts, each with its
 * own API key, trace and application fields. The collector URL, the stage environment variable and
 * the application info provider are changed for the test and put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Tests.Support;
using Renmelor.Agent.Wrapper.Lambda;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class ReportingTests
    {
        private readonly AgentFixture fixture;

        public ReportingTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        // Reported, collector down, reported: each reported invocation is one post with its API key holding
        // only its own items, each with its type and the application fields; the failed send loses no result.
        [Fact]
        public void EachInvocationArrivesAsOnePostOfItsOwnItemsAndACollectorDownLosesNoResult()
        {
            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            // Kept so that the finally block can restore it.
            string baseUrl = config.ReportRestBaseUrl;
            Environment.SetEnvironmentVariable("renmelor_agent_application_stage", "test-stage");
            // Set after the stage variable and again after it is cleared, so the provider in place
            // matches the environment each time.
            MonitoringSupport.setApplicationInfoProvider(new LambdaApplicationInfoProvider());
            try
            {
                using (var collector = new PostRecorder())
                {
                    config.ReportRestBaseUrl = collector.Url;
                    InvocationResult first = LambdaInvoker.Invoke(fixture, "Echo", "{\"n\":1}");
                    // Nothing listens on a fresh free port, so this report cannot be delivered.
                    config.ReportRestBaseUrl = "http://127.0.0.1:" + AgentFixture.FreePort() + "/";
                    InvocationResult down = LambdaInvoker.Invoke(fixture, "Echo", "{\"n\":2}");
                    config.ReportRestBaseUrl = collector.Url;
                    InvocationResult third = LambdaInvoker.Invoke(fixture, "Echo", "{\"n\":3}");

                    // The failed send changes neither the outcome nor the response of the
                    // invocation.
                    Assert.Null(down.Exception);
                    Assert.Equal("{\"n\":2}", ((JsonElement)down.Response).GetRawText());
                    // The undelivered report never reaches the recorder, and the third invocation
                    // does not resend it.
                    Assert.Equal(2, collector.Posts.Count);
                    AssertOwnItems(collector.Posts[0], first.ApiKey);
                    AssertOwnItems(collector.Posts[1], third.ApiKey);
                }
            }
            finally
            {
                config.ReportRestBaseUrl = baseUrl;
                Environment.SetEnvironmentVariable("renmelor_agent_application_stage", null);
                MonitoringSupport.setApplicationInfoProvider(new LambdaApplicationInfoProvider());
            }
        }

        private static void AssertOwnItems(KeyValuePair<string, JsonElement> post, string apiKey)
        {
            // The Authorization header has the form "ApiKey <key>", using the key of that
            // invocation.
            Assert.Equal("ApiKey " + apiKey, post.Key);
            List<JsonElement> items = post.Value.EnumerateArray().ToList();
            // The set of item types must be exactly Invocation, Metric and Span.
            Assert.Equal(new[] { "Invocation", "Metric", "Span" }, items.Select(i => TracerTests.Text(i, "type")).Distinct().OrderBy(t => t));
            string traceId = TracerTests.Text(items.Single(i => TracerTests.Text(i, "type") == "Invocation"), "traceId");
            var application = new Dictionary<string, string>
            {
                { "applicationId", "aws:lambda:us-east-1:renmelor-tests-function" }, { "applicationName", "renmelor-tests-function" },
                { "applicationDomainName", "API" }, { "applicationClassName", "AWS-Lambda" }, { "applicationVersion", "$LATEST" },
                { "applicationStage", "test-stage" }, { "applicationRuntime", "dotnet" }
            };
            foreach (JsonElement item in items)
            {
                // Every item shares the invocation's trace id, so no item from another invocation
                // was mixed in.
                Assert.Equal(traceId, TracerTests.Text(item, "traceId"));
                // Every item carries all seven application fields with these exact values.
                Assert.All(application, field => Assert.Equal(field.Value, TracerTests.Text(item, field.Key)));
            }
        }


        // Keeps each POST it receives (Authorization header, JSON body) and answers 200.
        private sealed class PostRecorder : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            /// <summary>
            /// Filled under a lock by Serve on a pool thread.
            /// </summary>
            public readonly List<KeyValuePair<string, JsonElement>> Posts = new List<KeyValuePair<string, JsonElement>>();

            /// <summary>
            /// Each recorder gets its own free port, and the URL ends with "/" as HttpListener
            /// prefixes require.
            /// </summary>
            public string Url { get; } = "http://127.0.0.1:" + AgentFixture.FreePort() + "/";

            public PostRecorder()
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(Serve);
            }

            /// <summary>
            /// GetContext blocks a pool thread, and once Dispose closes the listener it throws,
            /// which ends the loop.
            /// </summary>
            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Posts)
                    {
                        // Clone gives an element that stays valid independently of the parsed
                        // document.
                        Posts.Add(new KeyValuePair<string, JsonElement>(context.Request.Headers["Authorization"], JsonDocument.Parse(body).RootElement.Clone()));
                    }
                    // Closing the response without setting a status sends the default 200.
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
