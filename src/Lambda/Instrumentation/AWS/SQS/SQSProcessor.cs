/*
 * Tailors SQS spans: it names each span after the target queue, tags the queue name and operation
 * type, and records message bodies unless masking is configured. On sends it writes the current
 * span context into each message's attributes, and after the call it records received bodies or
 * the returned message ids as trace links. Two configuration flags, read when the processor is
 * created, switch off body capture and context injection.
 */
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Amazon.SQS.Model;
using OpenTracing.Propagation;
using System;
using System.Collections.Generic;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.SQS
{
    internal class SQSProcessor : IAWSSDKProcessor
    {

        public override string ClassName {
            get {
                return "AWS-SQS";
            }
        }

        public override string DomainName
        {
            get
            {
                return "Messaging";
            }
        }

        public override string AwsServiceName
        {
            get
            {
                return "AmazonSQS";
            }
        }

        public override string NormalizedAwsServiceName
        {
            get
            {
                return "AWS-SQS";
            }
        }

        /// <summary>
        /// Falls back to the base ClassName, AWSServiceRequest, for request types other than the
        /// five queue-URL types handled below.
        /// </summary>
        public override string OperationName(IAmazonWebServiceRequest request)
        {
            return GetQueueName(request) ?? base.ClassName;
        }

        /// <summary>
        /// Recognizes only receive, send, batch send, delete and batch delete. Other SQS requests,
        /// such as PurgeQueue, yield null and get no queue tag.
        /// </summary>
        private string GetQueueName(IAmazonWebServiceRequest request)
        {
            if (request is ReceiveMessageRequest)
            {
                return getQueueName(((ReceiveMessageRequest)request).QueueUrl);
            }
            if (request is SendMessageRequest)
            {
                return getQueueName(((SendMessageRequest)request).QueueUrl);
            }
            if (request is SendMessageBatchRequest)
            {
                return getQueueName(((SendMessageBatchRequest)request).QueueUrl);
            }
            if (request is DeleteMessageRequest)
            {
                return getQueueName(((DeleteMessageRequest)request).QueueUrl);
            }
            if (request is DeleteMessageBatchRequest)
            {
                return getQueueName(((DeleteMessageBatchRequest)request).QueueUrl);
            }
            return null;
        }

        private string getQueueName(string queueUrl)
        {
            return queueUrl.Substring(queueUrl.LastIndexOf("/") + 1);
        }

        /// <summary>
        /// Both flags are read from configuration when the processor is constructed and default to
        /// false, meaning bodies are captured and context is injected.
        /// </summary>
        private bool DISABLE_TRACE_INJECTION = PropertyUtils.GetBoolProperty(ConfigurationConstants.SQS_DISABLE_TRACE_INJECTION, false);
        private bool MASK_MESSAGE = PropertyUtils.GetBoolProperty(ConfigurationConstants.SQS_MASK_MESSAGE, false);

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            string queueName = GetQueueName(request);
            if (queueName != null)
            {
                span.SetTag(SQSTags.QUEUE_NAME, GetQueueName(request));
            }
            // Operation types set here take precedence, because the pipeline handler derives one
            // only when the tag is still missing.
            if (request is ReceiveMessageRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "READ");
            }
            else if (request is SendMessageRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                if (!MASK_MESSAGE)
                {
                    span.SetTag(SQSTags.MESSAGE, ((SendMessageRequest)request).MessageBody);
                }
                if (!DISABLE_TRACE_INJECTION)
                {
                    // Writes into the outgoing request's attributes so that the trace context
                    // travels with the message.
                    InjectSpanContextIntoMessageAttributes(span.Context, (request as SendMessageRequest).MessageAttributes);
                }
            }
            else if (request is SendMessageBatchRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                List<SendMessageBatchRequestEntry> entries = ((SendMessageBatchRequest)request).Entries;
                if (!MASK_MESSAGE)
                {
                    var messages = new List<string>(entries.Count);
                    foreach (SendMessageBatchRequestEntry entry in entries)
                    {
                        messages.Add(entry.MessageBody);
                    }
                    span.SetTag(SQSTags.MESSAGES, messages);
                }
                if (!DISABLE_TRACE_INJECTION)
                {
                    // Every batch entry receives the same span context, since the whole batch is
                    // traced as one span.
                    foreach (SendMessageBatchRequestEntry entry in entries)
                    {
                        InjectSpanContextIntoMessageAttributes(span.Context, entry.MessageAttributes);
                    }
                }
            }
            else if (request is DeleteMessageRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
            }
            else if (request is DeleteMessageBatchRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
            }
        }

        /// <summary>
        /// The tracer writes its propagation entries into a plain string map. Each entry becomes a
        /// String-typed message attribute and overwrites any attribute already using that key.
        /// </summary>
        public void InjectSpanContextIntoMessageAttributes(OpenTracing.ISpanContext context, Dictionary<string, MessageAttributeValue> messageAttributes)
        {
            var map = new Dictionary<string, string>();
            TraceSupport.Tracer.Inject(context, BuiltinFormats.TextMap, new TextMapInjectAdapter(map));
            foreach (var key in map.Keys)
            {
                var attribute = new MessageAttributeValue();
                attribute.DataType = "String";
                attribute.StringValue = map[key];
                messageAttributes[key] = attribute;
            }
        }

        public override void ProcessResponse(IRequest generatedRequest, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            // Receive responses contribute the received bodies, unless masked, and send responses
            // store the returned message ids under TRACE_LINKS.
            if (response is ReceiveMessageResponse)
            {
                if (!MASK_MESSAGE)
                {
                    List<Message> messageList = ((ReceiveMessageResponse)response).Messages;
                    var messages = new List<string>(messageList.Count);
                    foreach (var message in messageList)
                    {
                        messages.Add(message.Body);
                    }
                    span.SetTag(SQSTags.MESSAGES, messages);
                }
            }
            if (response is SendMessageResponse)
            {
                var links = new List<string>(1);
                links.Add(((SendMessageResponse)response).MessageId);
                span.SetTag(CommonTags.TRACE_LINKS, links);
            }
            if (response is SendMessageBatchResponse)
            {
                // Only successfully queued entries are linked; failed entries, which are reported
                // separately, are not included.
                var successful = ((SendMessageBatchResponse)response).Successful;
                var links = new List<string>(successful.Count);
                foreach (var success in successful)
                {
                    links.Add(success.MessageId);
                }
                span.SetTag(CommonTags.TRACE_LINKS, links);
            }
        }

        /// <summary>
        /// There is no SQS-specific error tagging; the handler has already tagged the exception.
        /// </summary>
        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {

        }
    }
}
