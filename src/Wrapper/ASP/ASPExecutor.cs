/*
 * Records an ASP.NET Core request as a root span and an invocation record, both held on the shared
 * ExecutionContext. startTrace handles the incoming request, creates the root span and copies its
 * transaction, trace and span ids onto the context. finishTrace reads the status code from the
 * HttpResponse stored as OriginalResponse, tags the root span, stamps its finish time and stores
 * the code as an agent tag. finishInvocation later copies the agent tags into the invocation data.
 * startTrace must run before finishTrace, and startInvocation before finishInvocation, because
 * each finish step reads what its start step stored.
 */
using Microsoft.AspNetCore.Http;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Instrumentation.HTTP;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Rest;
using Renmelor.Agent.Trace.Span;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Wrapper.Core;

namespace Renmelor.Agent.Wrapper.ASP
{
    class ASPExecutor : BaseExecutor
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(ASPExecutor));

        private RenmelorConfig config;

        public ASPExecutor(RenmelorConfig config) : base(config)
        {
            this.config = config;
        }

        public override void startTrace(PluginContext pluginContext, ExecutionContext executionContext)
        {
            ASPExecutorUtil.HandleHttpRequest(executionContext);
            // The root span's ids are copied onto the execution context so later steps can read
            // them without going through the span.
            StandardRenmelorSpan rootSpan = ASPExecutorUtil.CreateSpan(executionContext, config.TraceConfig.SkipRequest, true);
            executionContext.TransactionId = rootSpan.GetTransactionId();
            executionContext.TraceId = rootSpan.GetTraceId();
            executionContext.SpanId = rootSpan.GetId();
            executionContext.RootSpan = rootSpan;
            // Runs after RootSpan is set, so the helper sees a fully populated context.
            ASPExecutorUtil.DelegateTraceId(executionContext, rootSpan);
        }

        public override void finishTrace(PluginContext pluginContext, ExecutionContext executionContext)
        {
            HttpResponse response = executionContext.OriginalResponse as HttpResponse;
            executionContext.RootSpan.SetTag(HttpTags.STATUS_CODE, response.StatusCode);
            executionContext.RootSpan.SetFinishTimestamp(LambdaUtils.GetCurrentTimeinMillis());
            // The status code is also kept as an agent tag so finishInvocation can copy it into
            // the invocation through GetAgentTags.
            InvocationSupport.SetAgentTag(HttpTags.STATUS_CODE, response.StatusCode);
            ASPExecutorUtil.OnFinishTrace(pluginContext, executionContext);
        }

        public override void startInvocation(PluginContext pluginContext, ExecutionContext executionContext)
        {
            executionContext.InvocationData = ASPExecutorUtil.CreateInvocation(executionContext);
        }

        public override void finishInvocation(PluginContext pluginContext, ExecutionContext executionContext)
        {
            StandardInvocation invocationData = executionContext.InvocationData;
            invocationData.SetFinishTimestamp(LambdaUtils.GetCurrentTimeinMillis());
            // Timeout starts as false; SetInvocationError sets it back to true only when the
            // recorded error is a TimeoutError.
            invocationData.SetTimeout(false);
            SetInvocationError(invocationData, executionContext.Error);
            invocationData.SetTags(InvocationSupport.GetAgentTags());
            invocationData.SetUserTags(InvocationSupport.GetUserTags());
            invocationData.SetIncomingTraceLinks(InvocationSupport.getIncomingTraceLinks());
            invocationData.SetOutgoingTraceLinks(InvocationSupport.getOutgoingTraceLinks());
            invocationData.SetResources(InvocationTraceHelper.GetResources(executionContext.Spans));
            object response = executionContext.OriginalResponse;
            // The status code user tag is added only when a response was stored; with no response
            // the invocation has no such tag.
            if (response != null)
            {
                HttpResponse httpResponse = response as HttpResponse;
                invocationData.SetUserTag(HttpTags.STATUS_CODE, httpResponse.StatusCode);
            }
            // A missing debug property counts as false through GetValueOrDefault, so the
            // serialized trace links are added to the active span only when debug is enabled.
            if (PropertyUtils.GetBoolProperty(ConfigurationConstants.DEBUG_ENABLE).GetValueOrDefault())
            {
                TraceSupport.Tracer.ActiveSpan.SetTag("debug.IncomingTraceLinks", RenmelorSerializer.Serialize(invocationData.GetIncomingTraceLinks()));
                TraceSupport.Tracer.ActiveSpan.SetTag("debug.OutgoingTraceLinks", RenmelorSerializer.Serialize(invocationData.GetOutgoingTraceLinks()));
            }
        }
    }
}
