using System;
using System.Diagnostics;
using System.IO;

using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Reports the process working set, plus system figures taken from the first two lines of
    /// /proc/meminfo.
    /// </summary>
    class MemoryMetricProvider<IMetric> : IMetricProvider<MemoryMetric>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(MemoryMetricProvider<MemoryMetric>));

        public MemoryMetric GetMetric()
        {
            MemoryMetric memoryMetric = new MemoryMetric(MonitoringSupport.GetApplicationInfo());

            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Refresh();

            memoryMetric.SetMetric("app.usedMemory", currentProcess.WorkingSet64);

            try
            {
                string[] lines = File.ReadAllLines("/proc/meminfo");
                var totalSwapString = lines[0].Trim();
                var freeSwapString = lines[1].Trim();

                // Takes the number after the last colon and drops "kB"; for example, "X: 2048 kB"
                // parses to 2048 and is stored as 2097152 bytes.
                long totalSwap = long.Parse(totalSwapString.Substring(totalSwapString.LastIndexOf(":") + 1).Replace("kB", ""));
                long freeSwap = long.Parse(freeSwapString.Substring(freeSwapString.LastIndexOf(":") + 1).Replace("kB", ""));

                memoryMetric.SetMetric("sys.usedMemory", (totalSwap - freeSwap) * 1024);
                memoryMetric.SetMetric("sys.maxMemory", totalSwap * 1024);
                memoryMetric.SetMetric("sys.freeMemory", freeSwap * 1024);

            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get system memory metrics");

                memoryMetric.SetMetric("sys.maxMemory", 0);
                memoryMetric.SetMetric("sys.freeMemory", 0);
                // On failure the process working set stands in for system used memory.
                memoryMetric.SetMetric("sys.usedMemory", currentProcess.WorkingSet64);
            }

            return memoryMetric;
        }
    }
}
