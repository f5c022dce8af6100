/*
 * Checks the CPU, IO, memory and thread metrics reported with each invocation against Environment
 * and against Linux /proc files, some of them read before and after the invocation. It also drives
 * MetricSupport's register, mark, collect and unmark steps directly. One test sets the Lambda
 * memory size variable and restores it in a finally block. Another fills every processor between
 * two invocations to show that the CPU load is measured from the invocation's own mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renmelor.Agent.Metric;
using Renmelor.Agent.Metric.Model;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class MetricTests
    {
        private readonly AgentFixture fixture;

        public MetricTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EachInvocationReportsThreadIoMemoryAndCpuMetricsWithItsIds()
        {
            // 3008 MB in bytes does not fit in an int.
            string memorySize = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_MEMORY_SIZE");
            Environment.SetEnvironmentVariable("AWS_LAMBDA_FUNCTION_MEMORY_SIZE", "3008");
            // Read before the invocation, with ioAfter read after it, so that the reported values
            // can be bounded.
            long[] ioBefore = ProcSelfIo();
            InvocationResult result;
            try
            {
                result = LambdaInvoker.Invoke(fixture, "Echo", "{}");
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_LAMBDA_FUNCTION_MEMORY_SIZE", memorySize);
            }
            long[] ioAfter = ProcSelfIo();

            Dictionary<string, JsonElement> metrics = Metrics(result);
            // ToDictionary would throw on a repeated name, so each of the four names appears
            // exactly once.
            Assert.Equal(new[] { "CPUMetric", "IOMetric", "MemoryMetric", "ThreadMetric" }, metrics.Keys.OrderBy(name => name));
            JsonElement root = Assert.Single(result.Items, item => Text(item, "type") == "Span" && string.IsNullOrEmpty(Text(item, "parentSpanId")));
            foreach (JsonElement metric in result.Items.Where(item => Text(item, "type") == "Metric"))
            {
                // Every metric carries the root span's trace id, transaction id and span id.
                Assert.Equal(Text(root, "traceId"), Text(metric, "traceId"));
                Assert.Equal(Text(root, "transactionId"), Text(metric, "transactionId"));
                Assert.Equal(Text(root, "spanId"), Text(metric, "spanId"));
            }

            Assert.True(Value(metrics["ThreadMetric"], "app.threadCount") > 0);

            // read_bytes and write_bytes of /proc/self/io, counted between the reads around the invocation.
            Assert.InRange(Value(metrics["IOMetric"], "sys.diskReadBytes"), ioBefore[0], ioAfter[0]);
            // The reported value must lie between the counters read before and after the
            // invocation.
            Assert.InRange(Value(metrics["IOMetric"], "sys.diskWriteBytes"), ioBefore[1], ioAfter[1]);

            JsonElement memory = metrics["MemoryMetric"];
            string memTotal = File.ReadAllLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
            // "MemTotal:" is 9 characters long, so a line such as "MemTotal: 16384000 kB" gives
            // 16384000, which becomes 16,777,216,000 bytes.
            Assert.Equal(long.Parse(memTotal.Substring(9).Replace("kB", "").Trim()) * 1024, Value(memory, "sys.maxMemory"));
            // Used memory plus free memory must add up to the maximum exactly.
            Assert.Equal(Value(memory, "sys.maxMemory"), Value(memory, "sys.usedMemory") + Value(memory, "sys.freeMemory"));
            Assert.True(Value(memory, "sys.freeMemory") > 0);
            Assert.True(Value(memory, "app.usedMemory") > 0);
            // 3008 × 1024 × 1024 = 3,154,116,608 bytes, which is above int.MaxValue
            // (2,147,483,647).
            Assert.Equal(3008L * 1024 * 1024, Value(memory, "app.maxMemory"));

            JsonElement cpu = metrics["CPUMetric"];
            Assert.Equal(Environment.ProcessorCount, Value(cpu, "sys.availableProcessors"));
            // Only the value's kind is checked for the loads, not their size.
            Assert.Equal(JsonValueKind.Number, cpu.GetProperty("metrics").GetProperty("app.cpuLoad").ValueKind);
            Assert.Equal(JsonValueKind.Number, cpu.GetProperty("metrics").GetProperty("sys.cpuLoad").ValueKind);
        }

        [Fact]
        public void TheNextInvocationMeasuresCpuLoadFromItsOwnMark()
        {
            // The same handler twice, so the second does not pay for the first's warm-up.
            LambdaInvoker.Invoke(fixture, "Slow", "{\"ms\":1}");
            // Every processor busy between the invocations: that load belongs to neither of them.
            DateTime end = DateTime.UtcNow.AddSeconds(2.5);
            // LongRunning gives each busy loop its own thread, so that all processors spin at the
            // same time instead of waiting for pool threads.
            Task[] burners = Enumerable.Range(0, Environment.ProcessorCount)
                .Select(i => Task.Factory.StartNew(() => { while (DateTime.UtcNow < end) { } }, TaskCreationOptions.LongRunning))
                .ToArray();
            Task.WaitAll(burners);
            // Time for the runtime's background compiler, held up by the burners, to catch up.
            Thread.Sleep(1000);

            // The handler mostly sleeps for its 1 s, so its own CPU load stays low.
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Slow", "{\"ms\":1000}");

            Assert.Null(result.Exception);
            double load = Metrics(result)["CPUMetric"].GetProperty("metrics").GetProperty("app.cpuLoad").GetDouble();
            // A load above 0.25 would mean the burn before the invocation was counted in its load.
            Assert.InRange(load, 0, 0.25);
        }

        // Providers registered again while the earlier ones are marked (a second wrapper) take a baseline of their own.
        [Fact]
        public void ProvidersRegisteredAgainTakeTheirOwnMark()
        {
            MetricSupport.RegisterProviders();
            MetricSupport.Mark();
            MetricSupport.RegisterProviders();
            MetricSupport.Mark();
            DateTime end = DateTime.UtcNow.AddMilliseconds(200);
            while (DateTime.UtcNow < end) { }
            // Exactly one CPUMetric comes back after the two registrations.
            CPUMetric cpu = MetricSupport.CollectProvidedMetrics().OfType<CPUMetric>().Single();
            // Unmark runs before the asserts, so it still happens when one of them fails.
            MetricSupport.Unmark();

            Assert.Equal(Environment.ProcessorCount, cpu.GetAvailableProcessors());
            // The 200 ms busy loop since the mark makes the measured load positive.
            Assert.True(cpu.getProcessCpuLoad() > 0);
        }

        private static Dictionary<string, JsonElement> Metrics(InvocationResult result)
        {
            // Keyed by metricName; a repeated name would throw.
            return result.Items.Where(item => Text(item, "type") == "Metric").ToDictionary(item => Text(item, "metricName"));
        }

        private static long Value(JsonElement metric, string name)
        {
            // GetInt64 throws if the value is not an integer that fits in a long.
            return metric.GetProperty("metrics").GetProperty(name).GetInt64();
        }

        private static long[] ProcSelfIo()
        {
            string[] lines = File.ReadAllLines("/proc/self/io");
            // Lines have the form "read_bytes: 4096"; the part after "name:" is trimmed and
            // parsed.
            Func<string, long> field = name => long.Parse(lines.First(line => line.StartsWith(name + ":")).Substring(name.Length + 1).Trim());
            // Returns read_bytes first and write_bytes second.
            return new[] { field("read_bytes"), field("write_bytes") };
        }

        private static string Text(JsonElement item, string name)
        {
            JsonElement value;
            // Returns null when the property is missing or not a string.
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
