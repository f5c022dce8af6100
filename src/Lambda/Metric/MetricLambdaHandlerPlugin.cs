/*
 * Reports runtime metrics once per invocation. The constructor registers the metric providers, and
 * OnBeforeInvocation updates them and calls Mark. Whichever of OnAfterInvocation, OnException or
 * OnTimeout fires then calls DoReportMetrics. That method either calls Unmark when the sampler
 * rejects the invocation, or collects and reports every provided metric.
 */
using System;
using System.Collections.Generic;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Metric;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Lambda.Metric
{
    class MetricLambdaHandlerPlugin<Req, Res> : ILambdaHandlerPlugin<Req, Res>
    {
        
        protected Reporter reporter;
        protected RenmelorConfig config;

        public MetricLambdaHandlerPlugin(Reporter reporter, RenmelorConfig config)
        {
            this.config = config;
            this.reporter = reporter;
            MetricSupport.RegisterProviders();
        }

        public void OnBeforeInvocation(LambdaContext context, Req request)
        {
            MetricSupport.UpdateProviders();
            // Mark for rollback
            MetricSupport.Mark();
        }

        public void OnAfterInvocation(LambdaContext context, Res response)
        {
            DoReportMetrics(context);
        }

        public void OnException(LambdaContext context, Exception e)
        {
            DoReportMetrics(context);
        }

        public void OnTimeout(LambdaContext context)
        {
            DoReportMetrics(context);
        }

        private void DoReportMetrics(LambdaContext context)
        {
            // A null sampler lets every invocation be reported.
            if (config.MetricConfig.Sampler != null && !config.MetricConfig.Sampler.IsSampled())
            {
                MetricSupport.Unmark();
                return;
            }
            List<IMetric> metrics = MetricSupport.CollectProvidedMetrics();
            foreach (IMetric metric in metrics)
            {
                if (metric is MemoryMetric)
                {
                    MemoryMetric memoryMetric = (MemoryMetric)metric;
                    // The Lambda memory limit is converted from megabytes to bytes, so 128 MB
                    // gives 134217728.
                    memoryMetric.SetMetric("app.maxMemory", context.MemoryLimitInMB * 1024L * 1024L);
                }
                reporter.Report(metric);
            }
        }

        public int Order() {
            return 0;
        }
    }
}
