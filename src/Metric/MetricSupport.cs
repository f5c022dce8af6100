/*
 * Keeps a static list of metric providers and collects their metrics, stamped with trace ids.
 * RegisterProviders rebuilds the list, Mark and Unmark pass through to markable providers,
 * UpdateProviders refreshes the ids, and CollectProvidedMetrics reads every provider. A markable
 * provider contributes only while it is marked, so CPU metrics appear only between Mark and
 * Unmark.
 */
using System.Collections.Generic;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    internal class MetricSupport
    {
        /// <summary>
        /// Static and not synchronized. RegisterProviders replaces the instances, so calling it
        /// again loses any marks the old instances held.
        /// </summary>
        private static IList<IMetricProvider<IMetric>> metricProviders = new List<IMetricProvider<IMetric>>();

        private static TraceInfoProvider traceInfoProvider = new TraceInfoProvider();

        public static void RegisterProviders()
        {
            // Clearing first keeps repeated registration from adding duplicate providers.
            metricProviders.Clear();
            metricProviders.Add(new ThreadMetricProvider<IMetric>());
            metricProviders.Add(new IOMetricProvider<IMetric>());
            metricProviders.Add(new MemoryMetricProvider<IMetric>());
            metricProviders.Add(new CPUMetricProvider<IMetric>());
        }

        public static void UpdateProviders()
        {
            // Refreshes only the trace ids copied onto collected metrics; the providers are not
            // touched.
            traceInfoProvider.Update();
        }

        public static List<IMetric> CollectProvidedMetrics()
        {
            List<IMetric> metrics = new List<IMetric>();

            foreach (IMetricProvider<IMetric> metricProvider in metricProviders)
            {
                // An unmarked markable provider is skipped because its GetMetric would have no
                // snapshot to measure against.
                if (metricProvider is IMarkableMetricProvider<IMetric>)
                {
                    IMarkableMetricProvider<IMetric> markableMetricProvider = (IMarkableMetricProvider<IMetric>)metricProvider;
                    if (!markableMetricProvider.IsMarked())
                    {
                        continue;
                    }
                }

                IMetric metric = metricProvider.GetMetric();
                // The cast expects each metric to be a StandardMetric; the ids are those held at
                // the last UpdateProviders call.
                if (metric != null)
                {
                    ((StandardMetric)metric).SetTraceId(traceInfoProvider.TraceId);
                    ((StandardMetric)metric).SetTransactionId(traceInfoProvider.TransactionId);
                    ((StandardMetric)metric).SetSpanId(traceInfoProvider.SpanId);
                    metrics.Add(metric);
                }

            }

            return metrics;
        }

        public static void Mark()
        {
            foreach (IMetricProvider<IMetric> provider in metricProviders)
            {
                if (provider is IMarkableMetricProvider<IMetric>)
                {
                    IMarkableMetricProvider<IMetric> markableProvider = (IMarkableMetricProvider<IMetric>)provider;
                    // Providers with marking disabled keep their current mark state.
                    if (markableProvider.IsMarkingEnabled())
                    {
                        markableProvider.Mark();
                    }
                }
            }
        }

        public static void Unmark()
        {
            foreach (IMetricProvider<IMetric> provider in metricProviders)
            {
                if (provider is IMarkableMetricProvider<IMetric>)
                {
                    IMarkableMetricProvider<IMetric> markableProvider = (IMarkableMetricProvider<IMetric>)provider;
                    if (markableProvider.IsMarkingEnabled())
                    {
                        markableProvider.Unmark();
                    }
                }
            }
        }
    }
}
