/*
 * Builds a thread metric tagged with the application info, whose only value is the current
 * process's thread count under app.threadCount.
 */
using System.Diagnostics;
using Renmelor.Agent.Core;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    internal class ThreadMetricProvider<TMetric> : IMetricProvider<ThreadMetric>
    {
        public ThreadMetric GetMetric()
        {
            ThreadMetric threadMetric = new ThreadMetric(MonitoringSupport.GetApplicationInfo());
            using Process currProcess = Process.GetCurrentProcess();
            // Refresh discards any cached process data, so Threads is read fresh and not from an
            // earlier snapshot.
            currProcess.Refresh();

            int threadCount = currProcess.Threads.Count;
            
            // Thread count of this process at the moment of the call.
            threadMetric.SetMetric("app.threadCount", threadCount);
           
            return threadMetric;
        }
    }
}
