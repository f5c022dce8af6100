using System.Collections.Generic;
using System.Threading;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// Collects the monitoring data of the current invocation or request until it is sent. The
    /// collection is kept per async flow: ClearReports starts a new one for the current flow, and
    /// tasks started from it add to that one.
    /// </summary>
    public class Reporter : IMonitoringDataReporter<IMonitoringData>
    {
        private readonly AsyncLocal<List<IMonitoringData>> reports = new AsyncLocal<List<IMonitoringData>>();

        private List<IMonitoringData> Reports
        {
            get
            {
                if (reports.Value == null)
                {
                    reports.Value = new List<IMonitoringData>();
                }
                return reports.Value;
            }
        }

        public void Report(IMonitoringData data)
        {
            if (data == null)
            {
                return;
            }
            List<IMonitoringData> list = Reports;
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
            List<IMonitoringData> list = Reports;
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
