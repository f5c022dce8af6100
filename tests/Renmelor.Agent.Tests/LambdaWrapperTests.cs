/*
 * Runs example handlers through the Lambda wrapper with LambdaInvoker and checks the response or
 * exception the caller gets, along with the items reported for the invocation, chiefly the root
 * span and the invocation record. The timeout, disable and warmup tests change process-wide
 * environment variables or the shared RenmelorConfig, and put them back after the invocation. The
 * Text, Root and IsInvocation helpers pick fields and items out of the JSON that was reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and do not run in parallel, which the shared
    /// environment and config changes depend on.
    /// </summary>
    [Collection(AgentCollection.Name)]
    public class LambdaWrapperTests
    {
        private readonly AgentFixture fixture;

        public LambdaWrapperTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EchoInvocationReachesTheCollectorAsRootSpanAndInvocation()
        {
            // The Echo handler returns its event unchanged.
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Echo", "{\"hello\":\"world\"}");

            Assert.Null(result.Exception);
            Assert.Equal("{\"hello\":\"world\"}", ((JsonElement)result.Response).GetRawText());
            // An empty parentSpanId counts as missing, so such a span is also treated as the root.
            JsonElement root = Assert.Single(result.Items, item => Text(item, "type") == "Span" && string.IsNullOrEmpty(Text(item, "parentSpanId")));
            JsonElement invocation = Assert.Single(result.Items, item => Text(item, "type") == "Invocation");
            Assert.Equal("renmelor-tests-function", Text(root, "operationName"));
            // The invocation record carries the root span's trace id and span id.
            Assert.Equal(Text(root, "traceId"), Text(invocation, "traceId"));
            Assert.Equal(Text(root, "spanId"), Text(invocation, "spanId"));
            Assert.Equal("renmelor-tests-function", Text(invocation, "applicationName"));
        }

        [Fact]
        public void ThrowingHandlerIsReportedErroneousAndItsExceptionReachesTheCaller()
        {
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Throw", "{\"a\":1}");

            Assert.Equal("boom", Assert.IsType<InvalidOperationException>(result.Exception).Message);
            JsonElement invocation = Assert.Single(result.Items, IsInvocation);
            Assert.True(invocation.GetProperty("erroneous").GetBoolean());
            Assert.Equal("System.InvalidOperationException", Text(invocation, "errorType"));
            Assert.Equal("boom", Text(invocation, "errorMessage"));
            // The finish timestamp must not be earlier than the start timestamp.
            Assert.InRange(invocation.GetProperty("finishTimestamp").GetInt64(), invocation.GetProperty("startTimestamp").GetInt64(), long.MaxValue);
            Assert.Equal("boom", Text(Root(result.Items).GetProperty("tags"), "error.message"));
        }

        // Function time 1.6 s, margin 1 s: the timeout fires 600 ms in, once, while a 1.5 s sleep runs.
        // With no margin it would fire only at the deadline.
        [Theory]
        [InlineData(1500, true, true)]
        [InlineData(50, false, true)]
        [InlineData(50, false, false)]
        public void HandlerOutlivingTheTimeLessTheMarginIsReportedTimedOutWhileItRuns(int sleepMs, bool timedOut, bool marginSet)
        {
            string functionTimeout = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_TIMEOUT");
            // The original value is kept first so it can be restored after the run.
            Environment.SetEnvironmentVariable("AWS_LAMBDA_FUNCTION_TIMEOUT", "1.6");
            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            int? margin = config.TimeoutMargin;
            // A null margin leaves the timeout at the full 1.6 s deadline, which the 50 ms sleep
            // of the third case never reaches.
            config.TimeoutMargin = marginSet ? margin : null;
            // In the poll below, a change of ApiKey shows that this invocation's key is in place,
            // so items read under the new key belong to this run.
            string previousKey = config.ApiKey;
            bool reportedWhileRunning = false;
            // The invocation runs on another thread so that this thread can poll while the handler
            // sleeps.
            Task<InvocationResult> run = Task.Run(() => LambdaInvoker.Invoke(fixture, "Slow", "{\"ms\":" + sleepMs + "}"));
            // The loop polls for at most 40 × 50 ms = 2 s. It runs only when a timeout is
            // expected, and it stops once the report is seen or the run finishes.
            for (int i = 0; i < 40 && timedOut && !reportedWhileRunning && !run.IsCompleted; i++)
            {
                Thread.Sleep(50);
                // The flag is true only if an invocation item arrived under the new key while the
                // handler was still running.
                reportedWhileRunning = config.ApiKey != previousKey && fixture.Items(config.ApiKey).Any(IsInvocation) && !run.IsCompleted;
            }
            InvocationResult result = run.GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("AWS_LAMBDA_FUNCTION_TIMEOUT", functionTimeout);
            config.TimeoutMargin = margin;
            // In the 50 ms cases, a report that arrived late would show up as a second invocation
            // item and fail the Assert.Single below.
            Thread.Sleep(700); // a late timeout report would be seen now

            // Slow returns "late" whether or not it timed out, so the handler's result still
            // reaches the caller.
            Assert.Equal("late", result.Response);
            List<JsonElement> items = fixture.Items(result.ApiKey);
            JsonElement invocation = Assert.Single(items, IsInvocation);
            Assert.Equal(timedOut, invocation.GetProperty("timeout").GetBoolean());
            Assert.Equal(timedOut, Text(invocation, "errorType") == "Renmelor.Agent.Lambda.Core.TimeoutError");
            Assert.Equal(timedOut, Root(items).GetProperty("tags").TryGetProperty("aws.lambda.invocation.timeout", out _));
            Assert.Equal(timedOut, reportedWhileRunning);
        }

        // The setting is read on each call: the same wrapper reports again once it is unset.
        [Fact]
        public void DisabledAgentRunsTheHandlerAndReportsNothing()
        {
            // The agent is switched off for the first call only.
            Environment.SetEnvironmentVariable("renmelor_agent_disable", "true");
            InvocationResult disabled = LambdaInvoker.Invoke(fixture, "Echo", "{\"a\":1}");
            Environment.SetEnvironmentVariable("renmelor_agent_disable", null);
            InvocationResult enabled = LambdaInvoker.Invoke(fixture, "Echo", "{\"a\":1}");

            Assert.Equal("{\"a\":1}", ((JsonElement)disabled.Response).GetRawText());
            // While the agent is disabled, the handler still answers but the collector receives no
            // items.
            Assert.Empty(disabled.Items);
            Assert.Contains(enabled.Items, IsInvocation);
        }

        // Throw: a request that reached the handler would come back as its exception.
        [Theory]
        [InlineData("{\"warmup\": true}")]
        [InlineData("{}")]
        public void WarmupAwareKeepsWarmupAndEmptyRequestsFromTheHandler(string eventJson)
        {
            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            // The flag is reset right after the call so later tests run with it off.
            config.WarmupAware = true;
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Throw", eventJson);
            config.WarmupAware = false;

            Assert.Null(result.Exception);
            // A null response with no exception shows that the Throw handler never ran.
            Assert.Null(result.Response);
            Assert.Empty(result.Items);
        }

        [Fact]
        public void SecondInvocationIsNotAColdStart()
        {
            // The first call uses up any cold start, whatever tests ran before.
            LambdaInvoker.Invoke(fixture, "Echo", "{\"a\":1}");
            List<JsonElement> items = LambdaInvoker.Invoke(fixture, "Echo", "{\"a\":1}").Items;

            Assert.False(Assert.Single(items, IsInvocation).GetProperty("coldStart").GetBoolean());
            Assert.False(Root(items).GetProperty("tags").GetProperty("aws.lambda.invocation.coldstart").GetBoolean());
        }

        // Async waits 50 ms: the invocation and its root span last that long.
        [Fact]
        public void ReturnedTaskIsAwaitedBeforeTheInvocationEnds()
        {
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Async", "{\"a\":1}");

            Assert.Equal("async", result.Response);
            long duration = Assert.Single(result.Items, IsInvocation).GetProperty("duration").GetInt64();
            // If the wrapper ended the invocation without awaiting the task, the duration would be
            // close to 0.
            Assert.True(duration >= 50, "invocation duration " + duration);
            // The root span's duration matches the invocation's exactly.
            Assert.Equal(duration, Root(result.Items).GetProperty("duration").GetInt64());
        }

        private static bool IsInvocation(JsonElement item) => Text(item, "type") == "Invocation";

        private static JsonElement Root(List<JsonElement> items)
        {
            // Fails unless exactly one span has no parent.
            return Assert.Single(items, item => Text(item, "type") == "Span" && string.IsNullOrEmpty(Text(item, "parentSpanId")));
        }

        private static string Text(JsonElement item, string name)
        {
            // Returns null when the property is missing or not a string.
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
