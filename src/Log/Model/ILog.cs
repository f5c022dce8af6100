using System.Collections.Generic;
using Renmelor.Agent.Core.Model;

namespace Renmelor.Agent.Log.Model
{
    /// <summary>
    /// Interface for Log, another monitoring data that can be collected by Renmelor agent
    /// </summary>
    interface ILog : IMonitoringData
    {
        string GetTraceId();

        string GetTransactionId();

        string GetSpanId();

        string GetLogMessage();

        string GetLogContextName();

        long GetLogTimestamp();

        string GetLogLevel();

        /// <summary>
        /// Numeric form of the log level, kept alongside its name for ordering and comparison.
        /// </summary>
        int GetLogLevelCode();

        T GetTag<T>(string name);

        Dictionary<string, object> GetTags();
    }
}
