/*
 * Holds one process-wide reporter for log records and builds log records stamped with the current
 * trace context. BuildRenmelorLog fills a StandardLog with the message, level, level code, context
 * name, current time in milliseconds, and the trace, transaction and span ids read from
 * TraceSupport. ReportLog then hands records to the reporter stored by SetMonitoringDataReporter.
 * Until a reporter is stored, or after null is stored, both ReportLog overloads drop records
 * without error.
 */
using System.Collections.Generic;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Model;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Log.Model;

namespace Renmelor.Agent.Log
{
    internal static class LogSupport
    {
        /// <summary>
        /// Static, so every caller shares one reporter; it stays null until
        /// SetMonitoringDataReporter runs.
        /// </summary>
        private static IMonitoringDataReporter<ILog> monitoringDataReporter;

        public static string GetActiveTraceId()
        {
            return TraceSupport.TraceId;
        }

        public static string GetActiveTransactionId()
        {
            return TraceSupport.TransactionId;
        }

        public static string GetActiveSpanId()
        {
            return TraceSupport.SpanId;
        }

        public static void SetMonitoringDataReporter(IMonitoringDataReporter<IMonitoringData> reporter)
        {
            monitoringDataReporter = reporter;
        }

        public static IMonitoringDataReporter<ILog> GetMonitoringDataReporter()
        {
            return monitoringDataReporter;
        }

        public static void ReportLog(ILog log)
        {
            if (monitoringDataReporter != null)
            {
                monitoringDataReporter.Report(log);
            }
        }

        /// <summary>
        /// Each record is reported in list order; a null or empty list reports nothing.
        /// </summary>
        public static void ReportLog(List<ILog> logs)
        {
            if (monitoringDataReporter != null)
            {
                if(logs != null && logs.Count > 0)
                {
                    logs.ForEach(l => monitoringDataReporter.Report(l));
                }
            }
        }

        /// <summary>
        /// The ids are read from TraceSupport at the moment this runs, so a record keeps the trace
        /// context that was active when it was built, not when it is reported.
        /// </summary>
        public static ILog BuildRenmelorLog(string message, string level, int levelCode, string contextName)
        {
            IMutableLog renmelorLog = new StandardLog(MonitoringSupport.GetApplicationInfo());

            renmelorLog.SetLogMessage(message);
            renmelorLog.SetLogLevel(level);
            renmelorLog.SetLogLevelCode(levelCode);

            renmelorLog.SetLogTimestamp(LambdaUtils.GetCurrentTimeinMillis());
            renmelorLog.SetLogContextName(contextName);

            renmelorLog.SetTraceId(GetActiveTraceId());
            renmelorLog.SetTransactionId(GetActiveTransactionId());
            renmelorLog.SetSpanId(GetActiveSpanId());

            return renmelorLog;
        }

    }
}
