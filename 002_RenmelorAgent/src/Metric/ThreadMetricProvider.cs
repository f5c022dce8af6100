using System;
using System.Diagnostics;

using Renmelor.Agent.Core;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Reports the thread count of the current process at the moment it is collected.
    /// </summary>
    class ThreadMetricProvider<IMetric> : IMetricProvider<ThreadMetric>
    {
        public ThreadMetric GetMetric()
        {
            ThreadMetric threadMetric = new ThreadMetric(MonitoringSupport.GetApplicationInfo());

            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Refresh();

            threadMetric.SetMetric("app.threadCount", currentProcess.Threads.Count);

            return threadMetric;
        }

    }
}
