/*
 * Hooks a tracing handler into the AWS SDK runtime pipeline so that each client call can produce a
 * span. For each call, the handler picks a service-specific processor by service id, builds and
 * names the span, and lets the processor tag the request. It fills in a missing operation type
 * from OperationTypeMapper, runs the rest of the pipeline, then hands the response or exception
 * back to the processor. With no trace id the call runs untraced, and a failure while setting up
 * the span also falls back to an untraced call.
 */
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Instrumentation.AWS.DynamoDB;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Firehose;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Kinesis;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;
using Renmelor.Agent.Lambda.Instrumentation.AWS.S3;
using Renmelor.Agent.Lambda.Instrumentation.AWS.SES;
using Renmelor.Agent.Lambda.Instrumentation.AWS.SNS;
using Renmelor.Agent.Lambda.Instrumentation.AWS.SQS;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    /// <summary>
    /// Registered with the SDK runtime pipeline so that every AWS client call goes through
    /// RenmelorPipelineHandler.
    /// </summary>
    internal class RenmelorPipelineCustomizer : IRuntimePipelineCustomizer
    {
        public string UniqueName => "Renmelor pipeline customizer";

        /// <summary>
        /// Each customized pipeline gets its own handler instance and thus its own set of
        /// processors.
        /// </summary>
        public void Customize(Type type, RuntimePipeline pipeline)
        {
            pipeline.AddHandler(new RenmelorPipelineHandler());
        }
    }

    internal class RenmelorPipelineHandler : PipelineHandler
    {
        /// <summary>
        /// Keyed by the SDK's ServiceMetaData.ServiceId; a key that does not exactly match an id
        /// sends that service to the default processor.
        /// </summary>
        private Dictionary<string, IAWSSDKProcessor> _processors = new Dictionary<string, IAWSSDKProcessor>();
        private IAWSSDKProcessor _defaultProcessor = new DefaultProcessor();

        public RenmelorPipelineHandler()
        {
            _processors["DynamoDB"] = new DynamoDBProcessor();
            _processors["SNS"] = new SNSProcessor();
            _processors["SQS"] = new SQSProcessor();
            _processors["S3"] = new S3Processor();
            _processors["Kinesis"] = new KinesisProcessor();
            _processors["Firehose"] = new FirehoseProcessor();
            _processors["SES"] = new SESProcessor();
            _processors["Lambda"] = new LambdaProcessor();
        }

        /// <summary>
        /// Setup errors before the span exists drop back to an untraced call. Once the span exists,
        /// any exception from the request hook or from the call itself is tagged on the span and
        /// rethrown to the caller.
        /// </summary>
        public override void InvokeSync(IExecutionContext executionContext)
        {
            IAWSSDKProcessor processor = null;
            StandardRenmelorSpan span = null;
            if (TraceSupport.TraceId != null)
            {
                try
                {
                    processor = GetProcessor(executionContext.RequestContext.ServiceMetaData.ServiceId);
                    span = BeforeExecution(executionContext, processor);
                }
                catch
                {
                    base.InvokeSync(executionContext);
                    return;
                }
            }
            else
            {
                base.InvokeSync(executionContext);
                return;
            }

            try
            {
                processor.ProcessRequest(executionContext.RequestContext.OriginalRequest, span);
                SetOperationTypeIfNull(span);
                span.InitCompleted();

                // Passes control to the inner pipeline handlers.
                base.InvokeSync(executionContext);

                // The span is finished as soon as the call returns, before response tagging.
                // Errors from response processing are swallowed so that they never reach the
                // caller.
                span.Finish();
                try
                {
                    if (executionContext.ResponseContext.Response != null)
                    {
                        processor.ProcessResponse(
                            executionContext.RequestContext.Request,
                            executionContext.ResponseContext.Response,
                            executionContext.ResponseContext.HttpResponse,
                            span);
                    }
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                try
                {
                    span.Finish();
                    span.TagError(ex);
                    processor.ProcessError(ex, span);
                }
                catch
                {

                }
                // A bare throw rethrows the original exception with its stack trace, so the SDK
                // caller sees the same failure it would see without tracing.
                throw;
            }
        }

        public override async Task<T> InvokeAsync<T>(IExecutionContext executionContext)
        {
            IAWSSDKProcessor processor = null;
            StandardRenmelorSpan span = null;
            if (TraceSupport.TraceId != null)
            {
                // Unlike the sync path, ProcessRequest runs inside this setup try, so a failure
                // there also falls back to an untraced call.
                try
                {
                    processor = GetProcessor(executionContext.RequestContext.ServiceMetaData.ServiceId);
                    span = BeforeExecution(executionContext, processor);

                    processor.ProcessRequest(executionContext.RequestContext.OriginalRequest, span);
                }
                catch
                {
                    return await base.InvokeAsync<T>(executionContext);
                }
            }
            else
            {
                return await base.InvokeAsync<T>(executionContext);
            }

            T result;
            try
            {
                SetOperationTypeIfNull(span);
                span.InitCompleted();

                result = await base.InvokeAsync<T>(executionContext);

                span.Finish();
                try
                {
                    if (executionContext.ResponseContext.Response != null)
                    {
                        processor.ProcessResponse(
                            executionContext.RequestContext.Request,
                            executionContext.ResponseContext.Response,
                            executionContext.ResponseContext.HttpResponse,
                            span);
                    }
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                try
                {
                    span.Finish();
                    span.TagError(ex);
                    processor.ProcessError(ex, span);
                }
                catch
                {

                }
                throw;
            }

            return result;
        }

        /// <summary>
        /// Fills the operation type only when a class name and request name are set and the
        /// processor has not tagged one itself. For example, SQS PurgeQueueRequest gets WRITE from
        /// the AWS-SQS exclusions, while ReceiveMessage keeps the READ that SQSProcessor set. A
        /// null mapper result is still written.
        /// </summary>
        private void SetOperationTypeIfNull(StandardRenmelorSpan span)
        {
            if (span.GetClassName() != null
                && span.GetTags().ContainsKey(AWSSdkTags.REQUEST_NAME)
                && !span.GetTags().ContainsKey(CommonTags.OPERATION_TYPE))
            {
                var operationType = OperationTypeMapper.GetOperationType(
                    span.GetClassName(),
                    span.GetTag<string>(AWSSdkTags.REQUEST_NAME));

                span.SetTag(CommonTags.OPERATION_TYPE, operationType);
            }
        }

        private StandardRenmelorSpan BeforeExecution(IExecutionContext executionContext, IAWSSDKProcessor processor)
        {
            // The span is named by the processor's OperationName, e.g. the queue name for SQS, or
            // GetItem for a GetItemRequest under the default naming.
            var scopeBuilder = TraceSupport.Tracer.BuildSpan(processor.OperationName(executionContext.RequestContext?.OriginalRequest));
            // StartActive(false) lets the scope be disposed below without finishing the span. The
            // span is then no longer active while the call runs, and the invoke methods finish it.
            var scope = scopeBuilder.StartActive(false);
            var span = (StandardRenmelorSpan)scope.Span;

            span.SetDomainName(processor.DomainName);
            span.SetClassName(processor.ClassName);
            if (processor.NormalizedAwsServiceName != null)
            {
                span.SetTag(AWSSdkTags.SERVICE_NAME, processor.NormalizedAwsServiceName);
            }
            span.SetTag(CommonTags.TOPOLOGY_VERTEX, true);
            // Stores the full type name, e.g. SendMessageRequest; OperationTypeMapper strips the
            // Request part later.
            span.SetTag(AWSSdkTags.REQUEST_NAME, executionContext.RequestContext?.OriginalRequest?.GetType().Name);

            scope.Dispose();
            return span;
        }

        private IAWSSDKProcessor GetProcessor(string serviceId)
        {
            // Any id not registered above gets DefaultProcessor, which still yields a span with
            // class AWSServiceRequest and domain AWS.
            if (_processors.ContainsKey(serviceId))
            {
                return _processors[serviceId];
            }
            return _defaultProcessor;
        }
    }
}
