/*
 * Collects runtime metrics for each invocation and sends them through the reporter. Providers are
 * registered once in the constructor, refreshed and marked before the handler runs, and collected
 * after it ends by success, exception or timeout. Unmark runs on both the sampled and the
 * unsampled path, so each Mark is paired with one Unmark.
 */
using System;
using System.Collections.Generic;

using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Metric;
using Renmelor.Agent.Metric.Model;
using Renmelor.Agent.Plugins;
using ExecutionContext = Renmelor.Agent.Context.ExecutionContext;

namespace Renmelor.Agent.Plugins
{
    class RenmelorMetricPlugin<Req, Res> : BaseRenmelorTracePlugin<Req, Res>
    {
        protected Reporter reporter;

        protected RenmelorConfig config;

        protected PluginContext pluginContext;

        public RenmelorMetricPlugin(Reporter reporter, RenmelorConfig config) : base(0)
        {
            this.config = config;
            this.reporter = reporter;

            MetricSupport.RegisterProviders();
        }

        public override void OnBeforeInvocation(ExecutionContext context, Req request)
        {
            MetricSupport.UpdateProviders();
            MetricSupport.Mark();
        }

        public override void OnAfterInvocation(ExecutionContext context, Res response)
        {
            DoReportMetrics(context);
        }

        public override void OnException(ExecutionContext context, Exception e)
        {
            DoReportMetrics(context);
        }

        public override void OnTimeout(ExecutionContext context)
        {
            DoReportMetrics(context);
        }

        private void DoReportMetrics(ExecutionContext context)
        {
            // OriginalContext must be a LambdaContext; the cast throws otherwise.
            LambdaContext lambdaContext = (LambdaContext)context.OriginalContext;

            // A null sampler means metrics are always collected and reported.
            if (this.config.MetricConfig.Sampler != null
                && !this.config.MetricConfig.Sampler.IsSampled())
            {
                MetricSupport.Unmark();
                return;
            }

            List<IMetric> metricList = MetricSupport.CollectProvidedMetrics();

            foreach (var metric in metricList)
            {
                if (metric is MemoryMetric)
                {
                    MemoryMetric memoryMetric = (MemoryMetric)metric;
                    // The cast to long happens before the multiplication, so a 512 MB limit
                    // becomes 512 * 1024 * 1024 = 536870912 bytes with no int overflow.
                    memoryMetric.SetMetric("app.maxMemory", (long)lambdaContext.MemoryLimitInMB * 1024 * 1024);
                }

                reporter.Report(metric);
            }
            MetricSupport.Unmark();

        }
    }
}
