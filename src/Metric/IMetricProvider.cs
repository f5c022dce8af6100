/*
 * Returns a metric; M is covariant.
 */
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    interface IMetricProvider<out M> where M : IMetric
    {
        M GetMetric();
    }
}
