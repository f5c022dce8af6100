using System.Collections.Generic;
using System.Threading;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// Collects the monitoring data of the current invocation or request until it is sent. The
    /// collection is kept per async flow: ClearReports starts a new one for the current flow, and
    /// tasks started from it add to that one. Data reported where no collection was started, outside
    /// any invocation or request, is dropped.
    /// </summary>
    public class Reporter : IMonitoringDataReporter<IMonitoringData>
    {
        private readonly AsyncLocal<List<IMonitoringData>> reports = new AsyncLocal<List<IMonitoringData>>();

        public void Report(IMonitoringData data)
        {
            List<IMonitoringData> list = reports.Value;
            if (data == null || list == null)
            {
                return;
            }
            lock (list)
            {
                list.Add(data);
            }
        }

        /// <summary>
        /// Removes and returns what was collected, so it is sent only once.
        /// </summary>
        public List<IMonitoringData> TakeReports()
        {
            List<IMonitoringData> list = reports.Value;
            if (list == null)
            {
                return new List<IMonitoringData>();
            }
            lock (list)
            {
                var taken = new List<IMonitoringData>(list);
                list.Clear();
                return taken;
            }
        }

        public void ClearReports()
        {
            reports.Value = new List<IMonitoringData>();
        }
    }
}
