/*
 * Checks how trace and metric samplers decide what an invocation reports. Each test sets a sampler
 * on the process-wide config, runs example handlers in-process through LambdaInvoker, and counts
 * the collector's items by their "type" field. Every test resets the sampler to null in a finally
 * block, so later tests in the shared collection run unsampled. The expectations show that an
 * Invocation item is reported whatever the trace sampler says, while spans and metrics depend on
 * the sampler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Sample;
using Renmelor.Agent.Metric;
using Renmelor.Agent.Tests.Support;
using Xunit;
using IMetric = Renmelor.Agent.Metric.Model.IMetric;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class SamplerTests
    {
        private readonly AgentFixture fixture;

        public SamplerTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CountAwareTraceSamplerReportsEverySecondInvocationsSpansAndAlwaysItsInvocation()
        {
            // The config is one shared object, so this sampler applies to every invocation until
            // the finally block clears it.
            TraceConfig traceConfig = RenmelorConfigProvider.GetRenmelorConfig().TraceConfig;
            // With a count of 2 the test expects the first of every two invocations to be traced:
            // invocation 1 reports a span, invocation 2 none, invocation 3 a span again.
            traceConfig.Sampler = new CountAwareSampler(2);
            try
            {
                // ToArray runs the three invocations in order before any assertion; a lazy Select
                // would invoke again on each enumeration.
                InvocationResult[] results = Enumerable.Range(0, 3).Select(i => LambdaInvoker.Invoke(fixture, "Echo", "{}")).ToArray();

                // Echo makes only its root span, so a sampled invocation shows exactly one Span
                // item.
                Assert.Equal(new[] { 1, 0, 1 }, results.Select(r => Count(r, "Span")));
                Assert.Equal(new[] { 1, 1, 1 }, results.Select(r => Count(r, "Invocation")));
            }
            finally
            {
                traceConfig.Sampler = null;
            }
        }

        // Error: only a failing or timed-out (Slow past the deadline) invocation; duration: only a root
        // at or past 600 ms; AND and OR of the two over a fast failing invocation.
        [Theory]
        [InlineData("Echo", "{}", "error", false)]
        [InlineData("Throw", "{}", "error", true)]
        [InlineData("Slow", "{}", "error", true)]
        [InlineData("Echo", "{}", "duration", false)]
        [InlineData("Slow", "{\"ms\":700}", "duration", true)]
        [InlineData("Throw", "{}", "and", false)]
        [InlineData("Throw", "{}", "or", true)]
        public void TraceSamplerReportsTheSpansOfOnlyTheInvocationsItSelects(string handler, string input, string sampler, bool reported)
        {
            TraceConfig traceConfig = RenmelorConfigProvider.GetRenmelorConfig().TraceConfig;
            // The same two sampler instances serve alone or as the operands of the composite,
            // which receives the list in this order.
            var parts = new List<Sampler> { new ErrorAwareSampler(), new DurationAwareSampler(600, true) };
            // For the fast failing Throw case, the error sampler selects and the duration sampler
            // does not, so AND gives false and OR gives true.
            traceConfig.Sampler = sampler == "error" ? parts[0]
                : sampler == "duration" ? parts[1]
                : new CompositeSampler(sampler == "and" ? CompositeSampler.SamplerCompositionOperator.AND : CompositeSampler.SamplerCompositionOperator.OR, parts);
            try
            {
                InvocationResult result = LambdaInvoker.Invoke(fixture, handler, input);

                // Only Throw surfaces an InvalidOperationException; a timed-out Slow invocation
                // must not.
                Assert.Equal(handler == "Throw", result.Exception is InvalidOperationException);
                Assert.Equal(reported, Count(result, "Span") > 0);
                // Exactly one Invocation item arrives whichever sampler rejects the spans.
                Assert.Equal(1, Count(result, "Invocation"));
            }
            finally
            {
                traceConfig.Sampler = null;
            }
        }

        [Fact]
        public void MetricSamplerSayingNoReportsNoMetricAndLeavesTheCpuProviderUnmarked()
        {
            MetricConfig metricConfig = RenmelorConfigProvider.GetRenmelorConfig().MetricConfig;
            // The error sampler says no to the successful Echo invocation, so its metrics are
            // dropped.
            metricConfig.Sampler = new ErrorAwareSampler();
            InvocationResult unsampled;
            try
            {
                unsampled = LambdaInvoker.Invoke(fixture, "Echo", "{}");
            }
            finally
            {
                metricConfig.Sampler = null;
            }
            Assert.Equal(0, Count(unsampled, "Metric"));
            // The single span shows that the metric sampler leaves tracing untouched.
            Assert.Equal(1, Count(unsampled, "Span"));
            // The skipped invocation must leave no CPU mark behind, as a newly constructed
            // provider reports it.
            Assert.False(new CPUMetricProvider<IMetric>().IsMarked());

            // The next invocation marks afresh, so its CPU metric is measured, not the fallback.
            InvocationResult next = LambdaInvoker.Invoke(fixture, "Echo", "{}");
            // Assert.Single also fails if the next invocation reports zero or several CPU metrics.
            JsonElement cpu = Assert.Single(next.Items, i => TracerTests.Text(i, "metricName") == "CPUMetric");
            Assert.Equal(Environment.ProcessorCount, cpu.GetProperty("metrics").GetProperty("sys.availableProcessors").GetInt32());
        }

        /// <summary>
        /// Items without a string "type" never match, because Text returns null for them.
        /// </summary>
        private static int Count(InvocationResult result, string type)
        {
            return result.Items.Count(i => TracerTests.Text(i, "type") == type);
        }
    }
}
