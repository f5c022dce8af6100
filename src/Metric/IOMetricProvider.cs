/*
 * Reports this process's cumulative disk read and write byte counts from the Linux /proc/self/io
 * file, and reports zeros when the file cannot be read or parsed.
 */
using System;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Metric.Model;

namespace Renmelor.Agent.Metric
{
    internal class IOMetricProvider<TMetric> : IMetricProvider<IOMetric>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(IOMetricProvider<IOMetric>));

        public IOMetric GetMetric()
        {
            IOMetric ioMetric = new IOMetric(MonitoringSupport.GetApplicationInfo());

            try
            {
                // Indexes 4 and 5 are the read_bytes and write_bytes lines; a line such as
                // "read_bytes: 4096" splits on the space and yields 4096.
                string[] ioStats = System.IO.File.ReadAllLines("/proc/self/io");

                long diskReadBytes = long.Parse(ioStats[4].Split(' ')[1]);
                long diskWriteBytes = long.Parse(ioStats[5].Split(' ')[1]);

                ioMetric.SetMetric("sys.diskReadBytes", diskReadBytes);
                ioMetric.SetMetric("sys.diskWriteBytes", diskWriteBytes);

            }catch(Exception e)
            {
                logger.LogError(e, "Could not get system io metrics");

                // Return zeros
                ioMetric.SetMetric("sys.diskReadBytes", 0);
                ioMetric.SetMetric("sys.diskWriteBytes", 0);
            }

            return ioMetric;
        }
    }
}
