/*
 * Measures CPU load as the change in CPU time between a marked snapshot and the moment GetMetric
 * runs, both for this process and for all visible processes summed. Mark takes both snapshots once
 * and sets a flag atomically; GetMetric compares fresh readings against the snapshots; Unmark
 * clears them. GetMetric needs a prior Mark: without snapshots the subtraction throws, and the
 * catch returns a metric with zero loads and one processor. SetMarkingEnabled(false) turns Mark
 * and Unmark into no-ops but keeps any snapshots already held.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    internal class CPUMetricProvider<TMetric> : IMarkableMetricProvider<CPUMetric>
    {
        /// <summary>
        /// Per instance, like the snapshots and the marked flag.
        /// </summary>
        private volatile bool markingEnabled = true;
        /// <summary>
        /// Volatile so that snapshots written by Mark on one thread are seen by GetMetric on
        /// another.
        /// </summary>
        private volatile CpuTimeInfo markedProcessCpuTimeInfo = null;
        private volatile CpuTimeInfo markedSystemCpuTimeInfo = null;
        /// <summary>
        /// Holds 0 or 1 and is set through Interlocked.Exchange, so when several Mark calls race,
        /// only one of them takes the snapshots.
        /// </summary>
        private int marked = 0;
        private static readonly ILogger logger = Logger.GetLogger(typeof(CPUMetricProvider<TMetric>));

        /// <summary>
        /// Pairs a wall-clock reading with a cumulative CPU time in milliseconds; both are
        /// differenced against a later reading.
        /// </summary>
        private class CpuTimeInfo
        {
            public DateTime StartTime { get; set; }
            public double StartProcessCpuTime { get; set; }
        }

        public CPUMetric GetMetric()
        {
            
            try
            {

                int availableProcessors = Environment.ProcessorCount;

                CpuTimeInfo cpuTimeInfo = GetCurrentCPUTimeInfo();
                double cpuTime = cpuTimeInfo.StartProcessCpuTime - markedProcessCpuTimeInfo.StartProcessCpuTime;
                double elapsedTime = cpuTimeInfo.StartTime.Subtract(markedProcessCpuTimeInfo.StartTime).TotalMilliseconds;
                // CPU milliseconds are divided by wall milliseconds times processors. For example,
                // 500 ms of CPU over 1000 ms on 2 processors gives 500 / 2000 = 0.25. A result
                // above 100 is set to 100.
                double processCpuLoad = cpuTime / (elapsedTime * availableProcessors);
                if (processCpuLoad > 100) processCpuLoad = 100;

                CpuTimeInfo systemCpuTimeInfo = GetSystemCPUTimeInfo();
                double systemCpuTime = systemCpuTimeInfo.StartProcessCpuTime - markedSystemCpuTimeInfo.StartProcessCpuTime;
                double systemElapsedTime = systemCpuTimeInfo.StartTime.Subtract(markedSystemCpuTimeInfo.StartTime).TotalMilliseconds;
                // Same formula applied to the sum of all processes' CPU time, still divided by
                // this machine's processor count.
                double systemCpuLoad = systemCpuTime / (systemElapsedTime * availableProcessors);
                if (systemCpuLoad > 100) systemCpuLoad = 100;

                CPUMetric cpuMetric = new CPUMetric(MonitoringSupport.GetApplicationInfo());
                cpuMetric.SetAvailableProcessors(availableProcessors).setProcessCpuLoad(processCpuLoad).SetSystemCpuLoad(systemCpuLoad);

                return cpuMetric;

            }catch(Exception e)
            {
                logger.LogError(e, "Could not get CPUMetric, returning CPUMetric with zero values");

                // Return zero in case of an error
                CPUMetric cpuMetric = new CPUMetric(MonitoringSupport.GetApplicationInfo());
                cpuMetric.SetAvailableProcessors(1).setProcessCpuLoad(0).SetSystemCpuLoad(0);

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
            if (markingEnabled)
            {
                // Only the caller that changes the flag from 0 to 1 takes snapshots; every later
                // call returns false until Unmark resets the flag.
                if (Interlocked.Exchange(ref marked, 1) == 0)
                {
                    markedProcessCpuTimeInfo = GetCurrentCPUTimeInfo();
                    markedSystemCpuTimeInfo = GetSystemCPUTimeInfo();
                    return true;
                }
            }

            return false;
        }

        private CpuTimeInfo GetCurrentCPUTimeInfo()
        {

            using Process process = Process.GetCurrentProcess();
            // Refresh discards cached process data so that the CPU time read next is current.
            process.Refresh();

            CpuTimeInfo cpuTimeInfo = new CpuTimeInfo();
            cpuTimeInfo.StartTime = DateTime.Now;
            cpuTimeInfo.StartProcessCpuTime = process.TotalProcessorTime.TotalMilliseconds;

            return cpuTimeInfo;
        }

        private CpuTimeInfo GetSystemCPUTimeInfo()
        {
            CpuTimeInfo cpuTimeInfo = new CpuTimeInfo();
            cpuTimeInfo.StartTime = DateTime.Now;
            // These values are what the method returns if enumerating or summing the processes
            // throws below.
            cpuTimeInfo.StartProcessCpuTime = DateTime.Now.Millisecond;

            try
            {
                // ToList fixes the set of processes before summing, and each Process is disposed
                // once its CPU time is read. If reading any one process throws, the whole sum is
                // abandoned and the catch takes over.
                double totalPrcTime = Process.GetProcesses()
                             .Where(aProc => aProc != null)
                             .ToList()
                             .Sum(aProc => { using (aProc) { return aProc.TotalProcessorTime.TotalMilliseconds; } });

                // The clock is read again after the sum so that the time matches the moment the
                // CPU total was gathered.
                cpuTimeInfo.StartTime = DateTime.Now;
                cpuTimeInfo.StartProcessCpuTime = totalPrcTime;

            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get System CPU Time Info");
            }

            return cpuTimeInfo;
        }

        public void SetMarkingEnabled(bool enabled)
        {
            this.markingEnabled = enabled;
        }

        /// <summary>
        /// The snapshots are cleared before the flag is reset. A Mark that sees the flag at 0
        /// therefore writes its snapshots after this clearing, and they are not wiped.
        /// </summary>
        public void Unmark()
        {
            if (markingEnabled)
            {
                markedProcessCpuTimeInfo = null;
                markedSystemCpuTimeInfo = null;
                Interlocked.Exchange(ref marked, 0);
            }
        }
    }
}
