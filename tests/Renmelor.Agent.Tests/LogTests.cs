/*
 * Checks that console output and logger messages written by the "Console" and "Log" example
 * handlers come back as Log items of the invocation, each tied to its root span and filtered by
 * the shared LogConfig. Each test changes LogConfig in place and restores it in a finally block,
 * so a failed invocation still leaves the config as it was. AssertLogs reduces each log to
 * "context level code message" and compares the list with the expected one in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renmelor.Agent.Context;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Log;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class LogTests
    {
        private readonly AgentFixture fixture;

        public LogTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConsoleLinesComeBackAsLogsOfTheInvocationUnlessConsoleLogIsDisabled(bool disableConsoleLog)
        {
            // The handler reads this shared object, so the change takes effect for the invocation
            // below.
            LogConfig logConfig = RenmelorConfigProvider.GetRenmelorConfig().LogConfig;
            logConfig.DisableConsoleLog = disableConsoleLog;
            InvocationResult result;
            try
            {
                result = LambdaInvoker.Invoke(fixture, "Console", "{}");
            }
            finally
            {
                logConfig.DisableConsoleLog = false;
            }

            Assert.Null(result.Exception);
            // The handler writes the request id into its messages, so the expected text is built
            // from it.
            string requestId = RequestId(result);
            // The line breaks that WriteLine writes apart are blank writes: they come back as nothing.
            var expected = disableConsoleLog ? new string[0] : new[]
            {
                "STDOUT INFO 2 to stdout from " + requestId,
                "STDERR ERROR 4 to stderr from " + requestId
            };
            // When console logging is disabled, no Log items may come back at all.
            AssertLogs(result, expected);

            // After the invocation the console is no longer the capture writer.
            ExecutionContext context = ExecutionContextManager.GetExecutionContext();
            // This count is taken after the invocation, as the baseline for the writes below.
            int captured = context.Logs.Count;
            Console.Out.WriteLine("renmelor-tests: stdout after the invocation");
            Console.Error.WriteLine("renmelor-tests: stderr after the invocation");
            // An unchanged count shows that neither write was captured.
            Assert.Equal(captured, context.Logs.Count);
        }

        [Theory]
        [InlineData(LogLevel.INFO)]
        [InlineData(LogLevel.WARN)]
        public void LoggerMessagesComeBackWithLevelCategoryAndScopesFromTheConfiguredLevelUp(LogLevel level)
        {
            LogConfig logConfig = RenmelorConfigProvider.GetRenmelorConfig().LogConfig;
            LogLevel saved = logConfig.LogLevel;
            logConfig.LogLevel = level;
            InvocationResult result;
            try
            {
                result = LambdaInvoker.Invoke(fixture, "Log", "{}");
            }
            finally
            {
                logConfig.LogLevel = saved;
            }

            Assert.Null(result.Exception);
            string requestId = RequestId(result);
            // The scope message contains the function name, which is taken here from the root
            // span's operation name.
            string function = Root(result).GetProperty("operationName").GetString();
            // The handler also logs "a debug message", below both levels.
            var logged = new[]
            {
                Tuple.Create(LogLevel.INFO, "INFO 2 information from " + requestId),
                Tuple.Create(LogLevel.WARN, "WARN 3 a warning"),
                Tuple.Create(LogLevel.INFO, "INFO 2 => scope " + function + ": inside a scope")
            };
            // The category the handler's logger reports, which is also the handler's class name.
            string category = "Renmelor.Agent.Examples.Lambda.Function";
            // The filter relies on the order of the LogLevel values. At INFO all three messages
            // are expected; at WARN only "a warning" is.
            AssertLogs(result, logged.Where(l => l.Item1 >= level).Select(l => category + " " + l.Item2));
        }

        private static void AssertLogs(InvocationResult result, IEnumerable<string> expected)
        {
            JsonElement root = Root(result);
            List<JsonElement> logs = result.Items.Where(item => Text(item, "type") == "Log").ToList();
            // For example, a console line comes out as "STDOUT INFO 2 to stdout from <request
            // id>". Trailing line breaks are trimmed before the comparison.
            Assert.Equal(expected, logs.Select(log => Text(log, "logContextName") + " " + Text(log, "logLevel") + " "
                + log.GetProperty("logLevelCode").GetInt32() + " " + Text(log, "logMessage").TrimEnd('\r', '\n')));
            foreach (JsonElement log in logs)
            {
                // Every log carries the root span's trace id, transaction id and span id.
                Assert.Equal(Text(root, "traceId"), Text(log, "traceId"));
                Assert.Equal(Text(root, "transactionId"), Text(log, "transactionId"));
                Assert.Equal(Text(root, "spanId"), Text(log, "spanId"));
            }
        }

        private static JsonElement Root(InvocationResult result)
        {
            // Fails unless exactly one span has no parent.
            return Assert.Single(result.Items, item => Text(item, "type") == "Span" && string.IsNullOrEmpty(Text(item, "parentSpanId")));
        }

        private static string RequestId(InvocationResult result)
        {
            // Reads the request id from the root span's tags.
            return Root(result).GetProperty("tags").GetProperty("aws.lambda.invocation.request_id").GetString();
        }

        private static string Text(JsonElement item, string name)
        {
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
