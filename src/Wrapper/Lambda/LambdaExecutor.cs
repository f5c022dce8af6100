/*
 * Builds the root span and the StandardInvocation record for one Lambda invocation and keeps both
 * on the ExecutionContext. startTrace stores the trace, transaction and span ids on the context.
 * When it runs before startInvocation, the record copies those ids and the span's start time;
 * otherwise the record starts at the current time without them. finishInvocation sets the finish
 * timestamp that finishTrace then uses to end the span. The cold-start flag is read once in
 * startTrace and reused for the record.
 */
using System;
using System.Collections.Generic;
using Amazon.Lambda.APIGatewayEvents;
using OpenTracing;
using OpenTracing.Propagation;
using Renmelor.Agent.Context;
using Renmelor.Agent.Core;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using Renmelor.Agent.Wrapper.Core;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// The root span and the invocation record of a Lambda invocation.
    /// </summary>
    class LambdaExecutor : BaseExecutor
    {
        public static readonly string APPLICATION_PLATFORM = "AWS Lambda";
        public static readonly string FUNCTION_NAME_TAG = "aws.lambda.name";
        public static readonly string FUNCTION_ARN_TAG = "aws.lambda.arn";
        public static readonly string FUNCTION_VERSION_TAG = "aws.lambda.version";
        public static readonly string REGION_TAG = "aws.region";
        public static readonly string REQUEST_ID_TAG = "aws.lambda.invocation.request_id";
        public static readonly string MEMORY_LIMIT_TAG = "aws.lambda.memory.limit";
        public static readonly string COLD_START_TAG = "aws.lambda.invocation.coldstart";

        /// <summary>
        /// Only the first invocation of the process is a cold start.
        /// </summary>
        private static bool coldStart = true;

        /// <summary>
        /// Holds the flag's value for this invocation. The static field is already false once
        /// startTrace returns, so the span tag and the invocation record both read this copy.
        /// </summary>
        private bool currentColdStart;

        public LambdaExecutor(RenmelorConfig config) : base(config)
        {
        }

        /// <summary>
        /// Starts the root span, in the caller's trace when the request carries a propagated
        /// context (API Gateway headers or the client context's custom values), and tags it with
        /// the function and the trigger.
        /// </summary>
        public override void startTrace(PluginContext pluginContext, ExecutionContext executionContext)
        {
            LambdaContext lambdaContext = (LambdaContext)executionContext.OriginalContext;
            object request = executionContext.OriginalRequest;
            // The first invocation in the process sees true and clears the static flag; every
            // later one records false.
            currentColdStart = coldStart;
            coldStart = false;

            StandardRenmelorSpanContext propagatedSpanContext = ExtractSpanContext(request, lambdaContext);
            ISpanBuilder spanBuilder = TraceSupport.Tracer.BuildSpan(lambdaContext.FunctionName);
            // Without a usable propagated context, the span starts a new trace.
            if (propagatedSpanContext != null)
            {
                spanBuilder = spanBuilder.AsChildOf(propagatedSpanContext);
            }
            // StartActive makes the span the active one, so spans the handler starts later become
            // its children. The cast relies on the tracer building StandardRenmelorSpan.
            StandardRenmelorSpan rootSpan = (StandardRenmelorSpan)spanBuilder.StartActive(true).Span;
            rootSpan.SetClassName("AWS-Lambda");
            rootSpan.SetDomainName("API");
            rootSpan.SetTag(FUNCTION_NAME_TAG, lambdaContext.FunctionName);
            rootSpan.SetTag(FUNCTION_ARN_TAG, lambdaContext.InvokedFunctionArn);
            rootSpan.SetTag(FUNCTION_VERSION_TAG, lambdaContext.FunctionVersion);
            rootSpan.SetTag(REGION_TAG, Environment.GetEnvironmentVariable("AWS_REGION"));
            rootSpan.SetTag(REQUEST_ID_TAG, lambdaContext.AwsRequestId);
            rootSpan.SetTag(MEMORY_LIMIT_TAG, lambdaContext.MemoryLimitInMB);
            rootSpan.SetTag(COLD_START_TAG, currentColdStart);
            LambdaEventTriggerTagsUtil.InjectTriggerTags(rootSpan, propagatedSpanContext, lambdaContext, request);
            rootSpan.InitCompleted();

            // These ids are copied onto the context so that startInvocation can put them on the
            // invocation record.
            executionContext.RootSpan = rootSpan;
            executionContext.TraceId = rootSpan.GetTraceId();
            executionContext.TransactionId = rootSpan.GetTransactionId();
            executionContext.SpanId = rootSpan.GetId();
        }

        private static StandardRenmelorSpanContext ExtractSpanContext(object request, LambdaContext lambdaContext)
        {
            // API Gateway proxy headers are tried first. The client context's Custom map is used
            // when the request is not a proxy request or its Headers are null.
            IDictionary<string, string> carrier = (request as APIGatewayProxyRequest)?.Headers ?? lambdaContext.ClientContext?.Custom;
            if (carrier == null)
            {
                return null;
            }
            var spanContext = TraceSupport.Tracer.Extract(BuiltinFormats.TextMap, new TextMapExtractAdapter(carrier)) as StandardRenmelorSpanContext;
            // Extract can return null or a context of another type, which the as-cast turns into
            // null. Such a result, or one without a trace id, counts as no propagated context.
            return string.IsNullOrEmpty(spanContext?.TraceId) ? null : spanContext;
        }

        /// <summary>
        /// The root span ends when the invocation record does, so both have the same duration.
        /// </summary>
        public override void finishTrace(PluginContext pluginContext, ExecutionContext executionContext)
        {
            StandardInvocation invocation = executionContext.InvocationData;
            // A finish timestamp of 0 or less means finishInvocation has not run, so the span ends
            // at the current time instead. A positive value is read as Unix milliseconds.
            if (invocation != null && invocation.GetFinishTimestamp() > 0)
            {
                executionContext.RootSpan.Finish(DateTimeOffset.FromUnixTimeMilliseconds(invocation.GetFinishTimestamp()));
            }
            else
            {
                executionContext.RootSpan.Finish();
            }
        }

        public override void startInvocation(PluginContext pluginContext, ExecutionContext executionContext)
        {
            StandardInvocation invocation = new StandardInvocation(MonitoringSupport.GetApplicationInfo());
            invocation.SetTraceId(executionContext.TraceId);
            invocation.SetTransactionId(executionContext.TransactionId);
            invocation.SetSpanId(executionContext.SpanId);
            invocation.SetApplicationPlatform(APPLICATION_PLATFORM);
            invocation.SetFunctionRegion(Environment.GetEnvironmentVariable("AWS_REGION"));
            invocation.SetColdStart(currentColdStart);
            // Sharing the root span's start keeps the record and the span aligned. With no root
            // span, the current time is used.
            invocation.SetStartTimestamp(executionContext.RootSpan != null ? executionContext.RootSpan.GetStartTimestamp() : LambdaUtils.GetCurrentTimeinMillis());
            executionContext.InvocationData = invocation;
        }

        public override void finishInvocation(PluginContext pluginContext, ExecutionContext executionContext)
        {
            // Requires startInvocation to have run on this context, because InvocationData is used
            // here without a null check.
            StandardInvocation invocation = executionContext.InvocationData;
            // finishTrace later ends the root span at this same instant.
            invocation.SetFinishTimestamp(LambdaUtils.GetCurrentTimeinMillis());
            SetInvocationError(invocation, executionContext.Error);
            // CreateExecutionContext clears InvocationSupport, so these tags and trace links hold
            // only what was collected during this invocation.
            invocation.SetTags(InvocationSupport.GetAgentTags());
            invocation.SetUserTags(InvocationSupport.GetUserTags());
            invocation.SetIncomingTraceLinks(InvocationSupport.getIncomingTraceLinks());
            invocation.SetOutgoingTraceLinks(InvocationSupport.getOutgoingTraceLinks());
            // Resources are derived from the spans gathered on the context during the invocation.
            invocation.SetResources(InvocationTraceHelper.GetResources(executionContext.Spans));
        }
    }
}
