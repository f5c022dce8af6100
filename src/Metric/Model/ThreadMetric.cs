/*
 * Metric named ThreadMetric and stamped with its creation time. The parameterless constructor uses
 * the base's parameterless constructor instead of passing ApplicationInfo.
 */
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Metric.Model
{
    internal class ThreadMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "ThreadMetric";

        public ThreadMetric()
        {
            SetMetricName(METRIC_NAME);
            SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }

        public ThreadMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            SetMetricName(METRIC_NAME);
            SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }
    }
}
