using System;
using System.IO;

using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    /// <summary>
    /// Reads the cumulative disk byte counters for this process from /proc and reports zeros where
    /// that file cannot be read.
    /// </summary>
    class IOMetricProvider<IMetric> : IMetricProvider<IOMetric>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(IOMetricProvider<IOMetric>));

        public IOMetric GetMetric()
        {
            IOMetric ioMetric = new IOMetric(MonitoringSupport.GetApplicationInfo());

            try
            {
                string[] lines = File.ReadAllLines("/proc/self/io");
                // Depends on a fixed line order in /proc/self/io: the fifth and sixth lines are
                // read as the read and write byte counts.
                long diskReadBytes = long.Parse(lines[4].Split(' ')[1]);
                long diskWriteBytes = long.Parse(lines[5].Split(' ')[1]);

                ioMetric.SetMetric("sys.diskReadBytes", diskReadBytes);
                ioMetric.SetMetric("sys.diskWriteBytes", diskWriteBytes);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not get system io metrics");

                ioMetric.SetMetric("sys.diskReadBytes", 0);
                ioMetric.SetMetric("sys.diskWriteBytes", 0);
            }

            return ioMetric;
        }
    }
}
