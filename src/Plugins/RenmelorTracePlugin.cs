/*
 * Starts and finishes tracing of a Lambda invocation through the executor in the shared plugin
 * context, and queues the resulting spans for reporting. Timeouts and exceptions share a private
 * handler that tags the root span with the error and the timeout flag, then queues the spans
 * without calling finishTrace. Every exit path clears the tracer's active scope afterwards.
 */
using System;

using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Plugins
{
    class RenmelorTracePlugin<Req, Res> : BaseRenmelorTracePlugin<Req, Res>
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(RenmelorTracePlugin<Req, Res>));

        /// <summary>
        /// int.MinValue is the lowest possible order value, one below the invocation plugin's
        /// value.
        /// </summary>
        public RenmelorTracePlugin() : base(int.MinValue)
        {
        }

        public override void OnBeforeInvocation(ExecutionContext executionContext, Req request)
        {
            logger.LogDebug("<Trace> Before invocation of transaction " + executionContext.TransactionId);

            var executor = GetPluginContext().executor;
            if(executor != null)
            {
                executor.startTrace(GetPluginContext(), executionContext);
            }
        }

        public override void OnAfterInvocation(ExecutionContext executionContext, Res response)
        {
            try
            {
                logger.LogDebug("<Trace> After invocation of transaction " + executionContext.TransactionId);

                var executor = GetPluginContext().executor;
                if (executor != null)
                {
                    executor.finishTrace(GetPluginContext(), executionContext);
                    executor.addSpansToReportData(executionContext);
                }
            }
            finally
            {
                // Runs in finally, so the active scope is disposed and cleared even if the
                // executor throws, and no scope stays active for the next invocation.
                TraceSupport.Tracer.ScopeManager.Active.Dispose();
                TraceSupport.Tracer.ScopeManager.Activate(null, true);
            }
        }

        public override void OnTimeout(ExecutionContext executionContext)
        {
            logger.LogDebug("<Trace> timeout exception handling of transaction " + executionContext.TransactionId);

            // Passes true so the root span and the context are marked as timed out; exceptions
            // that come through the public OnException pass false.
            OnException(executionContext, new TimeoutError("Lambda is timed out."), true);
        }

        public override void OnException(ExecutionContext executionContext, Exception exception)
        {
            logger.LogDebug("<Trace> exception handling of transaction " + executionContext.TransactionId);

            OnException(executionContext, exception, false);
        }

        private void OnException(ExecutionContext executionContext, Exception exception, bool timeoutFlag)
        {
            try
            {
                // Without a root span, no error or timeout tag is written, but the spans are still
                // queued.
                if (executionContext.RootSpan != null)
                {
                    executionContext.Timeout = timeoutFlag;
                    executionContext.RootSpan.TagError(exception);
                    executionContext.RootSpan.SetTag(LambdaTags.LAMBDA_INVOCATION_TIMEOUT, timeoutFlag);
                }

                var executor = GetPluginContext().executor;
                if (executor != null)
                {
                    executor.addSpansToReportData(executionContext);
                }
            }
            finally
            {
                TraceSupport.Tracer.ScopeManager.Active.Dispose();
                TraceSupport.Tracer.ScopeManager.Activate(null, true);
            }
        }

    }
}
