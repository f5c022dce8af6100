/*
 * Tests span-context propagation and span listeners. The first test injects a context with baggage
 * into a text map and extracts it again. The theory writes a listener setting as plain or
 * gzip+base64 JSON, re-registers listeners, and invokes the Http handler against the collector. It
 * then checks the span tree and the listener's events. Its finally block clears the setting and
 * registers again, so later tests run without the listener. RecordingSpanListener keeps its events
 * and config in static fields, because the agent creates the instance itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using OpenTracing;
using OpenTracing.Propagation;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Tests.Support;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using Xunit;

namespace Renmelor.Agent.Tests
{
    // The user's span listener, named in renmelor_agent_lambda_trace_span_listenerConfig.
    public class RecordingSpanListener : IRenmelorSpanListener
    {
        /// <summary>
        /// Each entry is "spanId event"; the list is static so the test can read what an
        /// agent-created instance recorded.
        /// </summary>
        public static readonly List<string> Events = new List<string>();

        /// <summary>
        /// Holds the config passed to the most recently constructed listener; the theory resets it
        /// to null before each run.
        /// </summary>
        public static IDictionary<string, object> Config;

        /// <summary>
        /// The theory expects this dictionary to be the "config" object of the setting, with JSON
        /// numbers given as long.
        /// </summary>
        public RecordingSpanListener(IDictionary<string, object> config)
        {
            Config = config;
        }

        public void OnSpanStarted(IRenmelorSpan span) => Add(span, "started");

        public void OnSpanInitCompleted(IRenmelorSpan span) => Add(span, "init");

        public void OnSpanFinished(IRenmelorSpan span) => Add(span, "finished");

        /// <summary>
        /// The lock keeps concurrent callbacks from corrupting the shared list.
        /// </summary>
        private static void Add(IRenmelorSpan span, string name)
        {
            lock (Events)
            {
                Events.Add(span.GetSpanId() + " " + name);
            }
        }
    }

    [Collection(AgentCollection.Name)]
    public class TracerTests
    {
        private readonly AgentFixture fixture;

        public TracerTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Points the Http handler at the collector's items endpoint, so the invocation makes
        /// outgoing calls that become child spans.
        /// </summary>
        private string HttpEvent => "{\"url\":\"" + fixture.CollectorUrl + "items\"}";

        [Fact]
        public void ContextInjectedWithBaggageIsExtractedWithTheSameIdsAndBaggage()
        {
            ISpan span = TraceSupport.Tracer.BuildSpan("inject").Start();
            ((IRenmelorSpanContext)span.Context).SetBaggageItem("user", "alice");
            var headers = new Dictionary<string, string>();

            // Inject writes the ids and baggage of the span into the headers dictionary, which
            // Extract then reads back.
            TraceSupport.Tracer.Inject(span.Context, BuiltinFormats.TextMap, new TextMapInjectAdapter(headers));
            var extracted = (IRenmelorSpanContext)TraceSupport.Tracer.Extract(BuiltinFormats.TextMap, new TextMapExtractAdapter(headers));
            span.Finish();

            // Equal compares the trace, transaction and span ids.
            Assert.Equal<ISpanContext>(span.Context, extracted);
            // Baggage set on the original context arrives unchanged in the extracted one.
            Assert.Equal(new Dictionary<string, string> { { "user", "alice" } }, extracted.BaggageItems);
            // A key that was never set reads as null, not as an empty string.
            Assert.Null(extracted.GetBaggageItem("absent"));

            // Carriers without id headers give contexts with null ids, equal to each other only.
            ISpanContext noIds = TraceSupport.Tracer.Extract(BuiltinFormats.TextMap, new TextMapExtractAdapter(new Dictionary<string, string>()));
            Assert.Equal(noIds, TraceSupport.Tracer.Extract(BuiltinFormats.TextMap, new TextMapExtractAdapter(new Dictionary<string, string>())));
            Assert.NotEqual<ISpanContext>(noIds, extracted);
        }

        // The spans of an invocation share the root's ids, name their parent and count from the root;
        // a listener named as plain JSON or gzip+base64 JSON is told of each; a type that doesn't exist registers none.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void SpansFormATreeFromTheRootAndTheListenerNamedInTheSettingIsToldOfEach(bool gzip, bool typeExists)
        {
            // The type that doesn't exist is still well-formed, so registration has to decline it
            // without throwing.
            string type = typeExists ? typeof(RecordingSpanListener).AssemblyQualifiedName : "Renmelor.Agent.Tests.NoSuchListener, Renmelor.Agent.Tests";
            // The "level" value of 2 comes back as the long 2L.
            string setting = "{\"type\":\"" + type + "\",\"config\":{\"name\":\"recorder\",\"level\":2}}";
            if (gzip)
            {
                setting = GzipBase64(setting);
            }
            // Both fields are cleared first, so events and config left by an earlier run cannot
            // satisfy the assertions.
            lock (RecordingSpanListener.Events)
            {
                RecordingSpanListener.Events.Clear();
            }
            RecordingSpanListener.Config = null;
            Environment.SetEnvironmentVariable("renmelor_agent_lambda_trace_span_listenerConfig", setting);
            InvocationResult result;
            try
            {
                // Registration reads the setting set just above; it gives one listener for a real
                // type and none otherwise.
                TraceSupport.RegisterSpanListenersFromConfigurations();
                Assert.Equal(typeExists ? 1 : 0, TraceSupport.SpanListeners.Count);
                result = LambdaInvoker.Invoke(fixture, "Http", HttpEvent);
            }
            finally
            {
                Environment.SetEnvironmentVariable("renmelor_agent_lambda_trace_span_listenerConfig", null);
                // Registering again with the setting cleared leaves no listener for the tests that
                // follow.
                TraceSupport.RegisterSpanListenersFromConfigurations();
            }

            Assert.Null(result.Exception);
            // Sorting by spanOrder puts the root first, whatever order the spans arrived in.
            List<JsonElement> spans = result.Items.Where(i => Text(i, "type") == "Span").OrderBy(s => s.GetProperty("spanOrder").GetInt64()).ToList();
            JsonElement root = spans[0];
            Assert.Null(Text(root, "parentSpanId"));
            // The Http invocation gives exactly three spans, numbered 0, 1 and 2 from the root.
            Assert.Equal(new long[] { 0, 1, 2 }, spans.Select(s => s.GetProperty("spanOrder").GetInt64()));
            // Every child has the root's trace and transaction ids and the root as its parent, so
            // both are direct children of the root.
            Assert.All(spans.Skip(1), child => Assert.Equal(
                new[] { Text(root, "traceId"), Text(root, "transactionId"), Text(root, "spanId") },
                new[] { Text(child, "traceId"), Text(child, "transactionId"), Text(child, "parentSpanId") }));
            if (!typeExists)
            {
                Assert.Empty(RecordingSpanListener.Events);
                return;
            }
            Assert.Equal("recorder", RecordingSpanListener.Config["name"]);
            Assert.Equal(2L, RecordingSpanListener.Config["level"]);
            foreach (JsonElement span in spans)
            {
                string id = Text(span, "spanId");
                // Each span id must show exactly these three events, in the order started, init,
                // finished.
                Assert.Equal(new[] { id + " started", id + " init", id + " finished" }, RecordingSpanListener.Events.Where(e => e.StartsWith(id)));
            }
        }

        private static string GzipBase64(string text)
        {
            var output = new MemoryStream();
            // The gzip stream is disposed before ToArray, which flushes its last block and footer
            // into the memory stream.
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(Encoding.UTF8.GetBytes(text));
            }
            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>
        /// Returns null both for a missing property and for a non-string value such as null or a
        /// number.
        /// </summary>
        internal static string Text(JsonElement item, string name)
        {
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
