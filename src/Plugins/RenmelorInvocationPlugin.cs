/*
 * Records per-invocation data for a Lambda call by asking the executor in the shared plugin
 * context to start and finish the invocation. Timeouts and exceptions go into one private handler
 * that fills in the invocation data itself, marks it as an error with the client exception status
 * code, and queues it for reporting. Each executor call is skipped when the plugin context has no
 * executor.
 */
using System;

using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;

namespace Renmelor.Agent.Plugins
{
    class RenmelorInvocationPlugin<Req, Res> : BaseRenmelorTracePlugin<Req, Res>
    {
        private readonly ILogger logger = Logger.GetLogger(typeof(RenmelorInvocationPlugin<Req, Res>));

        /// <summary>
        /// Takes an order value one above the trace plugin's int.MinValue, so the two sit next to
        /// each other at the bottom of the ordering.
        /// </summary>
        public RenmelorInvocationPlugin() : base(int.MinValue + 1)
        {
        }

        public override void OnBeforeInvocation(ExecutionContext executionContext, Req request)
        {
            logger.LogDebug("<Invocation> Before invocation of transaction " + executionContext.TransactionId);

            var executor = GetPluginContext().executor;
            if (executor != null)
            {
                executor.startInvocation(GetPluginContext(), executionContext);
            }
        }

        public override void OnAfterInvocation(ExecutionContext executionContext, Res response)
        {
            logger.LogDebug("<Invocation> After invocation of transaction " + executionContext.TransactionId);

            var executor = GetPluginContext().executor;
            if (executor != null)
            {
                executor.finishInvocation(GetPluginContext(), executionContext);
                executor.addInvocationToReportData(executionContext);
            }
        }

        public override void OnTimeout(ExecutionContext executionContext)
        {
            logger.LogDebug("<Invocation> timeout exception handling of transaction " + executionContext.TransactionId);

            // Passes true so the timeout flag and tag are set; a TimeoutError that arrives through
            // the public OnException gets false instead.
            OnException(executionContext, new TimeoutError("Lambda is timed out."), true);
        }

        public override void OnException(ExecutionContext executionContext, Exception exception)
        {
            logger.LogDebug("<Invocation> exception handling of transaction " + executionContext.TransactionId);

            OnException(executionContext, exception, false);
        }

        private void OnException(ExecutionContext executionContext, Exception exception, bool timeoutFlag)
        {
            // When there is no invocation data, nothing is recorded or reported for this failure.
            var invocationData = executionContext.InvocationData;
            if (invocationData != null)
            {
                invocationData.SetError(exception);
                // The error path never calls finishInvocation, so the finish timestamp, tags,
                // trace links and resources are filled in here instead.
                invocationData.SetFinishTimestamp(LambdaUtils.GetCurrentTimeinMillis());
                invocationData.SetTags(InvocationSupport.GetAgentTags());
                invocationData.SetUserTags(InvocationSupport.GetUserTags());
                invocationData.SetIncomingTraceLinks(InvocationSupport.getIncomingTraceLinks());
                invocationData.SetOutgoingTraceLinks(InvocationSupport.getOutgoingTraceLinks());
                invocationData.SetResources(InvocationTraceHelper.GetResources(executionContext.Spans));
                invocationData.SetUserTag(HttpTags.STATUS_CODE, CLIENT_CODE_EXCEPTON_HTTP_CODE);

                // Timeout fields are written only for a TimeoutError, and the stored value comes
                // from the caller's flag rather than from the exception type. A TimeoutError
                // thrown by the handler is therefore recorded with timeout false.
                if (exception is TimeoutError)
                {
                    invocationData.SetTimeout(timeoutFlag);
                    invocationData.SetTag(LambdaTags.LAMBDA_INVOCATION_TIMEOUT, timeoutFlag);
                }

                var executor = GetPluginContext().executor;
                if (executor != null)
                {
                    executor.addInvocationToReportData(executionContext);
                }
            }
        }

    }
}
