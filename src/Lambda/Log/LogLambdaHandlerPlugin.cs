/*
 * Captures what the function writes to Console during one invocation and reports it as log
 * records. OnBeforeInvocation empties the collected list and points Console.Out and Console.Error
 * at ConsoleWriter shims. Their static handlers turn each nonblank string into an INFO/STDOUT or
 * ERROR/STDERR record, filtered by the configured log level. OnAfterInvocation, OnException and
 * OnTimeout all call DoAfter, which reports the list when the log sampler allows it and then
 * points Console at writers on the real standard streams. DisableConsoleLog turns off both the
 * capture and the reporting.
 */
using System;
using System.IO;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Log;
using Renmelor.Agent.Log.Model;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Core.Logging;
using System.Collections.Generic;
using Amazon.Lambda.Core;

namespace Renmelor.Agent.Lambda.Log
{
    class LogLambdaHandlerPlugin<Req, Res> : ILambdaHandlerPlugin<Req, Res>
    {
        /// <summary>
        /// Static, so one list is shared by every instance of the same closed generic type and is
        /// reachable from the static write handlers.
        /// </summary>
        private static List<ILog> logs = new List<ILog>();

        private Reporter reporter;
        private RenmelorConfig config;
        private ConsoleWriter renmelorOutWriter;
        private ConsoleWriter renmelorErrorWriter;
        private StreamWriter consoleOutWriter;
        private StreamWriter consoleErrorWriter;

        public LogLambdaHandlerPlugin(Reporter reporter, RenmelorConfig config)
        {
            this.config = config;
            this.reporter = reporter;
            LogSupport.SetMonitoringDataReporter(this.reporter);
            InitRenmelorWriter();
            InitConsoleWriter();
        }

        /// <summary>
        /// Only WriteEvent is subscribed on both shims; WriteLineEvent has no handler here.
        /// </summary>
        private void InitRenmelorWriter()
        {
            renmelorOutWriter = new ConsoleWriter();
            renmelorOutWriter.WriteEvent += stdout_WriteEvent;

            renmelorErrorWriter = new ConsoleWriter();
            renmelorErrorWriter.WriteEvent += stderr_WriteEvent;
        }

        /// <summary>
        /// These writers wrap freshly opened standard output and error streams with AutoFlush;
        /// DisableConsoleShim installs them in place of whatever Console held before the shim.
        /// </summary>
        private void InitConsoleWriter()
        {
            consoleOutWriter = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            consoleErrorWriter = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
        }

        public void OnBeforeInvocation(LambdaContext context, Req request)
        {
            if (config.LogConfig.DisableConsoleLog)
            {
                return;
            }

            logs.Clear();
            EnableConsoleShim();
        }

        public void OnAfterInvocation(LambdaContext context, Res response)
        {
            DoAfter();
        }

        public void OnException(LambdaContext context, Exception e)
        {
            DoAfter();
        }

        public void OnTimeout(LambdaContext context)
        {
            DoAfter();
        }

        private void DoAfter()
        {
            if (config.LogConfig.DisableConsoleLog)
            {
                return;
            }

            // A null sampler means every invocation's logs are reported.
            if (config.LogConfig.Sampler == null || config.LogConfig.Sampler.IsSampled())
            {
                //Send log data
                LogSupport.ReportLog(logs);
            }

            //Disable shim
            DisableConsoleShim();
        }

        /// <summary>
        /// Being static, the handler reads config from RenmelorConfigProvider rather than the
        /// instance field; a blank string or a null config drops the write. A record is kept only
        /// when INFO compares at or above the configured LogLevel.
        /// </summary>
        private static void stdout_WriteEvent(object sender, ConsoleWriterEventArgs e)
        {
            string value = e.Value;
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(value)) return;

            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            if (config == null) return;
            bool infoEnabled = LogLevel.INFO >= config.LogConfig.LogLevel;
            if (infoEnabled)
            {
                logs.Add(LogSupport.BuildRenmelorLog(value, LogLevel.INFO.ToString(), (int)LogLevel.INFO, "STDOUT"));
                // Print console logs to Lambda Console for compatibility purposes
                if (LambdaUtils.IsRunningOnAWS())
                {
                    LambdaLogger.Log(value);
                }
            }
        }

        /// <summary>
        /// Works like the stdout handler, but at ERROR level with source STDERR.
        /// </summary>
        private static void stderr_WriteEvent(object sender, ConsoleWriterEventArgs e)
        {
            string value = e.Value;
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(value)) return;

            RenmelorConfig config = RenmelorConfigProvider.GetRenmelorConfig();
            if (config == null) return;
            bool errorEnabled = LogLevel.ERROR >= config.LogConfig.LogLevel;
            if (!errorEnabled) return;
            logs.Add(LogSupport.BuildRenmelorLog(e.Value, LogLevel.ERROR.ToString(), (int)LogLevel.ERROR, "STDERR"));
            // Print console logs to Lambda Console for compatibility purposes
            if (LambdaUtils.IsRunningOnAWS())
            {
                LambdaLogger.Log(value);
            }
        }

        private void EnableConsoleShim()
        {
            Console.SetOut(renmelorOutWriter);
            Console.SetError(renmelorErrorWriter);
        }

        private void DisableConsoleShim()
        {
            Console.SetOut(consoleOutWriter);
            Console.SetError(consoleErrorWriter);
        }

        public int Order() {
            return 0;
        }
    }
}
