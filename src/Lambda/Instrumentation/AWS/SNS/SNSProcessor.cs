/*
 * Tags SNS calls. ListTopics is marked READ. Publish gets the topic name, WRITE and, unless
 * masked, the message text. Unless disabled, Publish also has the span context written into the
 * request's message attributes as String attributes. The publish response's message ID becomes the
 * trace link, and OperationName uses the topic name taken from the ARN.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Newtonsoft.Json;
using OpenTracing.Propagation;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using static Renmelor.Agent.Lambda.Trace.TraceSupport;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.SNS {

    internal static class SNSTags
    {
        public static string TOPIC_NAME = "aws.sns.topic.name";
        public static string MESSAGE = "aws.sns.message";
    }

    internal class SNSProcessor : IAWSSDKProcessor
    {

        /// <summary>
        /// Both flags are read once per instance; by default the context is injected and the
        /// message recorded.
        /// </summary>
        private bool DISABLE_TRACE_INJECTION = PropertyUtils.GetBoolProperty(ConfigurationConstants.SNS_DISABLE_TRACE_INJECTION, false);
        private bool MASK_MESSAGE = PropertyUtils.GetBoolProperty(ConfigurationConstants.SNS_MASK_MESSAGE, false);

        public override string ClassName
        {
            get { return "AWS-SNS"; }
        }

        public override string DomainName
        {
            get { return "Messaging"; }
        }

        public override string AwsServiceName
        {
            get { return "AmazonSNS"; }
        }

        public override string NormalizedAwsServiceName
        {
            get { return "AWS-SNS"; }
        }

        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // When there is no topic name, this falls back to the base ClassName rather than the
            // base operation name.
            return GetTopicName(request) ?? base.ClassName;
        }

        private String GetTopicName(IAmazonWebServiceRequest request) 
        {
            if (request is Amazon.SimpleNotificationService.Model.PublishRequest)
            {
                return GetTopicName(((Amazon.SimpleNotificationService.Model.PublishRequest)request).TopicArn);
            }
            return null;
        }
        
        private String GetTopicName(String topicArn) 
        {
            if (topicArn == null)
            {
                return null;
            }
            // Keeps the text after the last colon, so "arn:aws:sns:us-east-1:111122223333:orders"
            // gives "orders"; without any colon LastIndexOf is -1 and the whole string comes back.
            return topicArn.Substring(topicArn.LastIndexOf(":") + 1);
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            if (request is Amazon.SimpleNotificationService.Model.ListTopicsRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "READ");
            }
            else if (request is Amazon.SimpleNotificationService.Model.PublishRequest)
            {
                String topicName = GetTopicName(request);
                span.SetTag(SNSTags.TOPIC_NAME, topicName);
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");

                if (!MASK_MESSAGE)
                {
                    span.SetTag(SNSTags.MESSAGE, ((Amazon.SimpleNotificationService.Model.PublishRequest)request).Message);
                }

                if (!DISABLE_TRACE_INJECTION)
                {
                    // The request's own MessageAttributes dictionary is modified in place, so the
                    // published message carries the trace entries.
                    InjectSpanContextIntoMessageAttributes(span.Context,
                        ((Amazon.SimpleNotificationService.Model.PublishRequest)request).MessageAttributes);
                }
            }
        }

        /// <summary>
        /// Injects the context into a temporary string map, then copies each entry in as a
        /// String-typed attribute; the indexer assignment replaces any existing attribute with the
        /// same key.
        /// </summary>
        public void InjectSpanContextIntoMessageAttributes(OpenTracing.ISpanContext context, System.Collections.Generic.Dictionary<string, Amazon.SimpleNotificationService.Model.MessageAttributeValue> messageAttributes) {
            Dictionary<string, string> contextMap = new Dictionary<string, string>();
            Tracer.Inject(context, BuiltinFormats.TextMap, new TextMapInjectAdapter(contextMap));
            foreach(string key in contextMap.Keys) {
                Amazon.SimpleNotificationService.Model.MessageAttributeValue val = new Amazon.SimpleNotificationService.Model.MessageAttributeValue();
                val.DataType = "String";
                val.StringValue = contextMap[key];
                messageAttributes[key] = val;
            }
        }

        public override void ProcessResponse(IRequest generatedRequest, Amazon.Runtime.AmazonWebServiceResponse response,
            IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            if (response is Amazon.SimpleNotificationService.Model.PublishResponse)
            {
                // Only a PublishResponse yields a link: its message ID.
                string messageId = ((Amazon.SimpleNotificationService.Model.PublishResponse) response).MessageId;
                span.SetTag(CommonTags.TRACE_LINKS, new List<string>(){messageId});
            }
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
