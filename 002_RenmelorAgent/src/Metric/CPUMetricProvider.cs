using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Reports process and system CPU load since the last Mark. It only yields a metric after Mark,
    /// because the collector skips it while unmarked.
    /// </summary>
    class CPUMetricProvider<IMetric> : IMarkableMetricProvider<CPUMetric>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(CPUMetricProvider<IMetric>));

        /// <summary>
        /// Static and switched with Interlocked, so only one Mark takes the baseline until Unmark
        /// resets the flag.
        /// </summary>
        private static int marked = 0;

        private volatile bool markingEnabled = true;

        volatile CpuTimeInfo markedProcessCpuTimeInfo;

        volatile CpuTimeInfo markedSystemCpuTimeInfo;

        public CPUMetric GetMetric()
        {
            try
            {
                int numberOfCores = Environment.ProcessorCount;

                var processCpuTimeInfo = GetCurrentCPUTimeInfo();

                var processCpuTime = processCpuTimeInfo.StartProcessCpuTime - markedProcessCpuTimeInfo.StartProcessCpuTime;

                var cpuTime = processCpuTimeInfo.StartTime.Subtract(markedProcessCpuTimeInfo.StartTime).TotalMilliseconds;

                // The ratio is CPU ms over wall ms times cores. For example, 400 ms CPU in 1000 ms
                // on 2 cores gives 0.2.
                var processCpuRatio = processCpuTime / (cpuTime * numberOfCores);
                // The clamp at 100 caps the value; a zero-length interval gives infinity or NaN,
                // and NaN is not caught by the comparison.
                if (processCpuRatio > 100)
                {
                    processCpuRatio = 100;
                }

                var systemCpuInfo = GetSystemCPUTimeInfo();

                var systemCpuTime = systemCpuInfo.StartProcessCpuTime - markedSystemCpuTimeInfo.StartProcessCpuTime;

                var systemCpuCpuTime = systemCpuInfo.StartTime.Subtract(markedSystemCpuTimeInfo.StartTime).TotalMilliseconds;

                var systemRatio = systemCpuTime / (systemCpuCpuTime * numberOfCores);
                if (systemRatio > 100)
                {
                    systemRatio = 100;
                }

                CPUMetric cpuMetric = new CPUMetric(MonitoringSupport.GetApplicationInfo());

                cpuMetric.SetAvailableProcessors(numberOfCores)
                    .setProcessCpuLoad(processCpuRatio)
                    .SetSystemCpuLoad(systemRatio);

                return cpuMetric;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get CPUMetric, returning CPUMetric with zero values");

                CPUMetric cpuMetric = new CPUMetric(MonitoringSupport.GetApplicationInfo());

                cpuMetric.SetAvailableProcessors(1)
                    .setProcessCpuLoad(0)
                    .SetSystemCpuLoad(0);

                return cpuMetric;
            }
        }

        public bool IsMarked()
        {
            return marked == 1;
        }

        public bool IsMarkingEnabled()
        {
            return markingEnabled;
        }
        
        public bool Mark()
        {
            // Exchange returns the old value, so the baseline is taken only on the 0 to 1 change.
            if (markingEnabled && Interlocked.Exchange(ref marked, 1) == 0)
            {
                markedProcessCpuTimeInfo = GetCurrentCPUTimeInfo();
                markedSystemCpuTimeInfo = GetSystemCPUTimeInfo();
                return true;
            }

            return false;
        }

        private CpuTimeInfo GetCurrentCPUTimeInfo()
        {
            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Refresh();

            CpuTimeInfo cpuTimeInfo = new CpuTimeInfo();
            cpuTimeInfo.StartTime = DateTime.Now;
            cpuTimeInfo.StartProcessCpuTime = currentProcess.TotalProcessorTime.TotalMilliseconds;

            return cpuTimeInfo;
        }

        private CpuTimeInfo GetSystemCPUTimeInfo()
        {
            CpuTimeInfo t = new CpuTimeInfo();
            t.StartTime = DateTime.Now;
            // Fallback only: the millisecond part of the clock stays as the value if listing
            // processes fails.
            t.StartProcessCpuTime = DateTime.Now.Millisecond;

            double totalTime;

            try
            {
                // Sums total CPU time over all visible processes; any process whose time cannot be
                // read makes the whole sum fail and fall back.
                totalTime = Process.GetProcesses().Where(aProc => aProc != null)
                .Sum(aProc => aProc.TotalProcessorTime.TotalMilliseconds);

                t.StartTime = DateTime.Now;
                t.StartProcessCpuTime = totalTime;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get System CPU Time Info");
            }

            return t;
        }

        public void SetMarkingEnabled(bool enabled)
        {
            this.markingEnabled = enabled;
        }

        public void Unmark()
        {
            if (!markingEnabled)
            {
                return;
            }

            // The baselines are cleared before the flag is reset, so a new Mark cannot have its
            // fresh baseline wiped out.
            markedProcessCpuTimeInfo = null;
            markedSystemCpuTimeInfo = null;
            Interlocked.Exchange(ref marked, 0);
        }

        private class CpuTimeInfo
        {
            public DateTime StartTime { get; set; }

            public double StartProcessCpuTime { get; set; }

        }

    }
}
