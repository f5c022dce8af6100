/*
 * Base for the executors that plugins use to build traces and invocations. It keeps the config,
 * sends collected spans and invocation data to the trace reporter, and leaves the four start and
 * finish steps to subclasses. SetInvocationError fills the error fields on an invocation in the
 * same way for every subclass.
 */
using Amazon.Lambda.Core;
using System;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;
using Renmelor.Agent.Lambda.Rest;
using Renmelor.Agent.Trace.Span;
using Renmelor.Agent.Lambda.Trace;

namespace Renmelor.Agent.Wrapper.Core
{
    abstract class BaseExecutor: IExecutor
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(BaseExecutor));

        private RenmelorConfig config;

        public BaseExecutor(RenmelorConfig config)
        {
            this.config = config;
        }
        public void addSpansToReportData(ExecutionContext executionContext)
        {
            // With no sampler configured, every span is reported. Otherwise a single sampling
            // decision on the root span applies to all spans in the context, so they are reported
            // together or not at all.
            if (config.TraceConfig.Sampler == null || config.TraceConfig.Sampler.IsSampled(executionContext.RootSpan))
            {
                foreach (IRenmelorSpan span in executionContext.Spans)
                {
                    logger.LogDebug("<Trace> Reporting span:", RenmelorSerializer.Serialize(span));
                    TraceSupport.Reporter.Report(span);
                }
            }
        }

        public void addInvocationToReportData(ExecutionContext executionContext)
        {
            TraceSupport.Reporter.Report(executionContext.InvocationData);
        }

        public abstract void startTrace(PluginContext pluginContext, ExecutionContext executionContext);

        public abstract void finishTrace(PluginContext pluginContext, ExecutionContext executionContext);

        public abstract void startInvocation(PluginContext pluginContext, ExecutionContext executionContext);

        public abstract void finishInvocation(PluginContext pluginContext, ExecutionContext executionContext);

        /// <summary>
        /// With an error, it records the error and, for a TimeoutError, also marks the timeout and
        /// adds the timeout tag. With no error, it clears the erroneous flag and sets the message
        /// and type to empty strings. It never sets the timeout to false, so callers reset it
        /// first.
        /// </summary>
        protected void SetInvocationError(StandardInvocation invocation, Exception error)
        {
            if (error != null)
            {
                invocation.SetError(error);
                if (error is TimeoutError)
                {
                    invocation.SetTimeout(true);
                    invocation.SetTag(LambdaTags.LAMBDA_INVOCATION_TIMEOUT, true);
                }
            }
            else
            {
                invocation.SetErroneous(false);
                invocation.SetErrorMessage("");
                invocation.SetErrorType("");
            }
        }
    }
}
