/*
 * A metric provider with a mark flag that can be switched on or off.
 */
using System;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Because M is declared out, a provider of a derived metric type can be used where a provider
    /// of IMetric is expected.
    /// </summary>
    interface IMarkableMetricProvider<out M> : IMetricProvider<M> where M : IMetric
    {
        Boolean IsMarked();

        Boolean IsMarkingEnabled();

        void SetMarkingEnabled(Boolean enabled);

        Boolean Mark();

        void Unmark();
    }
}
