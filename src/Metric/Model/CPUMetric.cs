/*
 * CPU metric that keeps the processor count, system load and process load both as typed fields and
 * as entries in the generic metric map, under sys.availableProcessors, sys.cpuLoad and
 * app.cpuLoad. Each setter returns the instance so that calls can be chained. The constructor
 * stamps the metric name and the current time in milliseconds.
 */
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Metric.Model
{
    internal class CPUMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "CPUMetric";

        private int availableProcessors;
        private double systemCpuLoad;
        private double processCpuLoad;


        public CPUMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            SetMetricName(METRIC_NAME);
            SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }

        public int GetAvailableProcessors()
        {
            return availableProcessors;
        }

        public CPUMetric SetAvailableProcessors(int availableProcessors)
        {
            this.availableProcessors = availableProcessors;
            SetMetric("sys.availableProcessors", availableProcessors);
            return this;
        }

        public double GetSystemCpuLoad()
        {
            return systemCpuLoad;
        }

        public CPUMetric SetSystemCpuLoad(double systemCpuLoad)
        {
            this.systemCpuLoad = systemCpuLoad;
            SetMetric("sys.cpuLoad", systemCpuLoad);
            return this;
        }

        public double getProcessCpuLoad()
        {
            return processCpuLoad;
        }

        public CPUMetric setProcessCpuLoad(double processCpuLoad)
        {
            this.processCpuLoad = processCpuLoad;
            SetMetric("app.cpuLoad", processCpuLoad);
            return this;
        }
    }
}
