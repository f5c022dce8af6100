/*
 * Reports this process's working set and, from the Linux /proc/meminfo file, the machine's total,
 * free and used memory in bytes. Only the /proc/meminfo read is guarded. If it fails, total and
 * free become zero and the system used value falls back to the process working set.
 */
using System;
using System.Diagnostics;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    internal class MemoryMetricProvider<TMetric> : IMetricProvider<MemoryMetric>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(MemoryMetricProvider<MemoryMetric>));

        public MemoryMetric GetMetric()
        {
            MemoryMetric memoryMetric = new MemoryMetric(MonitoringSupport.GetApplicationInfo());

            using Process currProcess = Process.GetCurrentProcess();
            currProcess.Refresh();

            long memUsedByProcess = currProcess.WorkingSet64;

            memoryMetric.SetMetric("app.usedMemory", memUsedByProcess);

            try
            {
                string[] memInfo = System.IO.File.ReadAllLines("/proc/meminfo");
                string memTotal = memInfo[0].Trim();
                string memFree = memInfo[1].Trim();

                // The first two lines are MemTotal and MemFree in kB. For example, "MemTotal:
                // 2048000 kB" leaves " 2048000 " once the colon prefix and unit are cut, and
                // long.Parse accepts the surrounding spaces. Times 1024 this gives 2097152000
                // bytes.
                long totalMemDigits = long.Parse(memTotal.Substring(memTotal.LastIndexOf(":") + 1).Replace("kB", ""));
                long freeMemDigits = long.Parse(memFree.Substring(memFree.LastIndexOf(":") + 1).Replace("kB", ""));

                memoryMetric.SetMetric("sys.usedMemory", (totalMemDigits - freeMemDigits) * 1024);
                memoryMetric.SetMetric("sys.maxMemory", totalMemDigits * 1024);
                memoryMetric.SetMetric("sys.freeMemory", freeMemDigits * 1024);

            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get system memory metrics");
                memoryMetric.SetMetric("sys.maxMemory", 0);
                memoryMetric.SetMetric("sys.freeMemory", 0);
                memoryMetric.SetMetric("sys.usedMemory", memUsedByProcess);
            }

            return memoryMetric;
        }
    }
}
