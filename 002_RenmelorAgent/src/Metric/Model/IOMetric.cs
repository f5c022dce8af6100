using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Metric.Model
{
    /// <summary>
    /// Named and timestamped at construction; the disk values are added by the provider.
    /// </summary>
    class IOMetric : StandardMetric
    {
        public static readonly string METRIC_NAME = "IOMetric";

        public IOMetric(ApplicationInfo applicationInfo) : base(applicationInfo)
        {
            this.SetMetricName(METRIC_NAME);
            this.SetMetricTimestamp(LambdaUtils.GetCurrentTimeinMillis());
        }
    }
}
