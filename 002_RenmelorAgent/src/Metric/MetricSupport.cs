using System.Collections.Generic;

using Renmelor.Agent.Metric.Model;
using Renmelor.Agent.Trace;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Holds the static provider list shared by all metric plugins and tags each collected metric
    /// with the current trace ids.
    /// </summary>
    class MetricSupport
    {
        private static IList<IMetricProvider<IMetric>> metricProviders = new List<IMetricProvider<IMetric>>();

        private static TraceInfoProvider traceInfoProvider = new TraceInfoProvider();

        public static void RegisterProviders()
        {
            metricProviders.Clear();
            metricProviders.Add(new ThreadMetricProvider<IMetric>());
            metricProviders.Add(new IOMetricProvider<IMetric>());
            metricProviders.Add(new MemoryMetricProvider<IMetric>());
            metricProviders.Add(new CPUMetricProvider<IMetric>());
        }

        public static void UpdateProviders()
        {
            traceInfoProvider.Update();
        }

        public static List<IMetric> CollectProvidedMetrics()
        {
            List<IMetric> metricList = new List<IMetric>();

            foreach (var metricProvider in metricProviders)
            {
                // Markable providers that have not been marked are skipped, since they have no
                // baseline to measure from.
                if (metricProvider is IMarkableMetricProvider<IMetric> 
                    && !((IMarkableMetricProvider<IMetric>)metricProvider).IsMarked())
                {
                    continue;
                }

                IMetric providedMetric = metricProvider.GetMetric();

                // A provider returning the default value adds nothing to the list.
                if (providedMetric != default(IMetric))
                {
                    ((StandardMetric)(object)providedMetric).SetTraceId(traceInfoProvider.TraceId);
                    ((StandardMetric)(object)providedMetric).SetTransactionId(traceInfoProvider.TransactionId);
                    ((StandardMetric)(object)providedMetric).SetSpanId(traceInfoProvider.SpanId);

                    metricList.Add(providedMetric);
                }
            }

            return metricList;
        }

        public static void Mark()
        {
            foreach (var metricProvider in metricProviders)
            {
                if (metricProvider is IMarkableMetricProvider<IMetric>)
                {
                    IMarkableMetricProvider<IMetric> markableMetricProvider =
                        (IMarkableMetricProvider<IMetric>)metricProvider;
                    if (markableMetricProvider.IsMarkingEnabled())
                    {
                        markableMetricProvider.Mark();
                    }
                }
            }
        }

        public static void Unmark()
        {
            foreach (var metricProvider in metricProviders)
            {
                if (metricProvider is IMarkableMetricProvider<IMetric>)
                {
                    IMarkableMetricProvider<IMetric> markableMetricProvider =
                        (IMarkableMetricProvider<IMetric>)metricProvider;
                    if (markableMetricProvider.IsMarkingEnabled())
                    {
                        markableMetricProvider.Unmark();
                    }
                }
            }
        }

    }
}
