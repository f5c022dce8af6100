using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Metric.Model
{
    /// <summary>
    /// The setters store each value both in a field and under its metric key, and return this so
    /// calls can be chained.
    /// </summary>
    class CPUMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "CPUMetric";

        int availableProcessors;

        double systemCpuLoad;

        double processCpuLoad;

        public CPUMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            this.SetMetricName(METRIC_NAME);
            this.SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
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
