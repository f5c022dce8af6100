/*
 * Metric named MemoryMetric and stamped with its creation time; the provider adds its values
 * through SetMetric.
 */
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Metric.Model
{
    internal class MemoryMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "MemoryMetric";

        public MemoryMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            SetMetricName(METRIC_NAME);
            SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }
    }
}
