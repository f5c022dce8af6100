/*
 * Metric named IOMetric and stamped with its creation time; the provider adds its values through
 * SetMetric.
 */
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Metric.Model
{
    internal class IOMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "IOMetric";

        public IOMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            SetMetricName(METRIC_NAME);
            SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }
    }
}
