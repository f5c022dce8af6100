/*
 * Captures console output written during an invocation as log entries on the current execution
 * context, then reports them afterwards. Before the handler runs, Console.Out and Console.Error
 * are swapped for event-raising writers. Their static handlers filter by the configured level, add
 * a log entry and, on AWS, pass the text to LambdaLogger. When the handler ends by success,
 * exception or timeout, the collected logs are reported if sampled, and the console is pointed
 * back at raw standard output and error. DisableConsoleLog skips both the swap and the reporting.
 */
using System;
using System.IO;

using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Log;
using Renmelor.Agent.Log;
using Amazon.Lambda.Core;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Plugins
{
    class RenmelorLogPlugin<Req, Res> : BaseRenmelorTracePlugin<Req, Res>
    {
        RenmelorConfig config;

        /// <summary>
        /// Shim writers installed for the length of an invocation; their WriteEvent handlers turn
        /// each write into a log entry.
        /// </summary>
        ConsoleWriter renmelorOutWriter;
        ConsoleWriter renmelorErrorWriter;

        /// <summary>
        /// Writers over the process's standard output and error streams, with AutoFlush so that
        /// restored console writes are not held in a buffer. The shim is replaced with these
        /// writers, not with whatever Console held before.
        /// </summary>
        StreamWriter consoleOutWriter;
        StreamWriter consoleErrorWriter;

        public RenmelorLogPlugin(Reporter reporter, RenmelorConfig config) : base(0)
        {
            this.config = config;

            InitRenmelorWriter();
            InitConsoleWriter();

            LogSupport.SetMonitoringDataReporter(reporter);
        }

        public override void OnBeforeInvocation(ExecutionContext context, Req request)
        {
            if(config.LogConfig.DisableConsoleLog)
            {
                return;
            }

            EnableConsoleShim();
        }

        public override void OnAfterInvocation(ExecutionContext context, Res response)
        {
            DoAfter(context);
        }

        public override void OnException(ExecutionContext context, Exception e)
        {
            DoAfter(context);
        }

        public override void OnTimeout(ExecutionContext context)
        {
            DoAfter(context);
        }

        private void DoAfter(ExecutionContext context)
        {
            if(config.LogConfig.DisableConsoleLog)
            {
                return;
            }

            // A null sampler means every invocation's logs are reported; the console is restored
            // whether or not the logs were sampled.
            if (this.config.LogConfig.Sampler == null || this.config.LogConfig.Sampler.IsSampled())
            {
                LogSupport.ReportLog(context.Logs);
            }

            DisableConsoleShim();
        }

        private void InitRenmelorWriter()
        {
            renmelorOutWriter = new ConsoleWriter();
            renmelorErrorWriter = new ConsoleWriter();

            renmelorOutWriter.WriteEvent += stdout_WriteEvent;
            renmelorErrorWriter.WriteEvent += stderr_WriteEvent;
        }

        private void InitConsoleWriter()
        {
            consoleOutWriter = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            consoleErrorWriter = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
        }

        private static void stdout_WriteEvent(object sender, ConsoleWriterEventArgs e)
        {
            string str = e.Value;

            if (string.IsNullOrWhiteSpace(str) || string.IsNullOrEmpty(str))
            {
                return;
            }

            // The handlers are static, so they read the global config from the provider instead of
            // the instance config, and they drop the text when no config is available.
            RenmelorConfig renmelorConfig = RenmelorConfigProvider.GetRenmelorConfig();

            if (renmelorConfig == null)
            {
                return;
            }

            // Enabled when the configured level is at or below INFO in LogLevel's ordering.
            bool infoEnabled = LogLevel.INFO >= renmelorConfig.LogConfig.LogLevel;
            if (infoEnabled)
            {
                // Each entry goes to whichever execution context is current at the moment of the
                // write.
                var context = ExecutionContextManager.GetExecutionContext();
                context.Logs.Add(LogSupport.BuildRenmelorLog(str, "INFO", (int)LogLevel.INFO, "STDOUT"));

                if (LambdaUtils.IsRunningOnAWS())
                {
                    LambdaLogger.Log(str);
                }
            }
        }

        private static void stderr_WriteEvent(object sender, ConsoleWriterEventArgs e)
        {
            string str = e.Value;

            if (string.IsNullOrWhiteSpace(str) || string.IsNullOrEmpty(str))
            {
                return;
            }

            RenmelorConfig renmelorConfig = RenmelorConfigProvider.GetRenmelorConfig();

            if (renmelorConfig == null)
            {
                return;
            }

            bool errorEnabled = LogLevel.ERROR >= renmelorConfig.LogConfig.LogLevel;
            if (!errorEnabled)
            {
                return;
            }

            var context = ExecutionContextManager.GetExecutionContext();
            context.Logs.Add(LogSupport.BuildRenmelorLog(e.Value, "ERROR", (int)LogLevel.ERROR, "STDERR"));

            if (LambdaUtils.IsRunningOnAWS())
            {
                LambdaLogger.Log(str);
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

    }
}
