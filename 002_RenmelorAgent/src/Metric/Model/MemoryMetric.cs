using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Metric.Model
{
    /// <summary>
    /// Named and timestamped at construction; the memory values, including app.maxMemory, are set
    /// afterwards.
    /// </summary>
    class MemoryMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "MemoryMetric";

        public MemoryMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            this.SetMetricName(METRIC_NAME);
            this.SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }
    }
}
