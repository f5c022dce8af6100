/*
 * Instruments Lambda Invoke calls. The request phase tags the function name, qualifier, invocation
 * type and, unless masked, the payload. Unless disabled, it also rewrites the request's
 * ClientContext JSON so its "custom" section carries the span context and the caller's application
 * identity. That injection changes the outgoing InvokeRequest object itself, so it has to happen
 * in ProcessRequest. The response phase records the AWS request ID as the trace link.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenTracing.Propagation;
using Renmelor.Agent.Core;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Rest;
using static Renmelor.Agent.Lambda.Trace.TraceSupport;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda {
    public static class LambdaTags
    {
        public static string FUNCTION_NAME = "aws.lambda.name";
        public static string FUNCTION_QUALIFIER = "aws.lambda.qualifier";
        public static string INVOCATION_TYPE = "aws.lambda.invocation.type";
        public static string INVOCATION_PAYLOAD = "aws.lambda.invocation.payload";
        public static string LAMBDA_INVOCATION_TIMEOUT = "aws.lambda.invocation.timeout";
    }

    internal class LambdaProcessor : IAWSSDKProcessor
    {

        /// <summary>
        /// Both flags are read once per instance; by default trace injection is on and the payload
        /// is recorded.
        /// </summary>
        private bool DISABLE_TRACE_INJECTION = PropertyUtils.GetBoolProperty(ConfigurationConstants.LAMBDA_DISABLE_TRACE_INJECTION, false);
        private bool MASK_PAYLOAD = PropertyUtils.GetBoolProperty(ConfigurationConstants.LAMBDA_MASK_PAYLOAD, false);

        public override string ClassName
        {
            get { return "AWS-Lambda"; }
        }

        public override string DomainName
        {
            get { return "API"; }
        }

        public override string AwsServiceName
        {
            get { return "AWSLambda"; }
        }

        public override string NormalizedAwsServiceName
        {
            get { return "AWS-Lambda"; }
        }

        public override string OperationName(IAmazonWebServiceRequest request)
        {
            // Only InvokeRequest yields a function name; for other requests, or a null name, the
            // base class decides.
            return GetFunctionName(request) ?? base.OperationName(request);
        }

        private String GetFunctionName(IAmazonWebServiceRequest request)
        {
            if (request is Amazon.Lambda.Model.InvokeRequest)
            {
                return ((Amazon.Lambda.Model.InvokeRequest)request).FunctionName;
            }
            return null;
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            if (request is Amazon.Lambda.Model.InvokeRequest)
            {
                Amazon.Lambda.Model.InvokeRequest invokeRequest = (Amazon.Lambda.Model.InvokeRequest)request;
                span.SetTag(CommonTags.OPERATION_TYPE, "CALL");
                span.SetTag(LambdaTags.FUNCTION_NAME, invokeRequest.FunctionName);
                span.SetTag(LambdaTags.FUNCTION_QUALIFIER, invokeRequest.Qualifier);
                // InvocationType is an SDK constant class, and the cast stores its string value
                // rather than the object.
                span.SetTag(LambdaTags.INVOCATION_TYPE, (string) invokeRequest.InvocationType);

                if (!MASK_PAYLOAD)
                {
                    span.SetTag(LambdaTags.INVOCATION_PAYLOAD, invokeRequest.Payload);
                }
                
                if (!DISABLE_TRACE_INJECTION)
                {
                    InjectSpanContextIntoClientContext(span, invokeRequest);
                }
            }
        }

        /// <summary>
        /// Parses the existing ClientContext as a JSON object or starts an empty one, turns its
        /// "custom" section into a string dictionary, writes trace headers into it and then
        /// serializes the whole context back. For example, '{"custom":{"a":"1"},"env":{...}}' keeps
        /// "env" and ends with custom holding "a", the trace keys and any trigger keys not already
        /// present. A ClientContext that is not valid JSON makes JObject.Parse throw.
        /// </summary>
        public void InjectSpanContextIntoClientContext(StandardRenmelorSpan span, Amazon.Lambda.Model.InvokeRequest invokeRequest) {
            IDictionary<string, Object> clientContext = null;
            IDictionary<string, string> custom = null;
            if (invokeRequest.ClientContext == null) {
                clientContext = new Dictionary<string, Object>();
                custom = new Dictionary<string, string>();
            }
            else {
                JObject jObject = JObject.Parse(invokeRequest.ClientContext);
                if (jObject["custom"] == null) {
                    custom = new Dictionary<string, string>();
                }
                else {
                    custom = jObject["custom"].ToObject<IDictionary<string, string>>();
                }
                // This copy still holds the original "custom" token; the next assignment swaps in
                // the dictionary that receives injected values, so later writes to custom are
                // serialized.
                clientContext = jObject.ToObject<IDictionary<string, Object>>();
            }

            clientContext["custom"] = custom;
            
            Tracer.Inject(span.Context, BuiltinFormats.TextMap, new TextMapInjectAdapter(custom));

            ApplicationInfo applicationInfo = Agent.Core.Application.GetApplicationInfo();
            if (applicationInfo != null) {
                // Application identity is added only under keys the caller has not already set, so
                // existing values win.
                if (!custom.ContainsKey(LambdaUtils.TRIGGER_DOMAIN_NAME_TAG)) {
                    custom[LambdaUtils.TRIGGER_DOMAIN_NAME_TAG] = applicationInfo.applicationDomainName;
                }
                if (!custom.ContainsKey(LambdaUtils.TRIGGER_CLASS_NAME_TAG)) {
                    custom[LambdaUtils.TRIGGER_CLASS_NAME_TAG] = applicationInfo.applicationClassName;
                }
                if (!custom.ContainsKey(LambdaUtils.TRIGGER_OPERATION_NAME_TAG)) {
                    custom[LambdaUtils.TRIGGER_OPERATION_NAME_TAG] = applicationInfo.applicationName;
                }
            }
            
            // Serialization runs last, so it picks up both the injected trace headers and the
            // identity keys added to custom.
            invokeRequest.ClientContext = RenmelorSerializer.Serialize(clientContext);
        }

        public override void ProcessResponse(IRequest generatedRequest, Amazon.Runtime.AmazonWebServiceResponse response,
            IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
            if (response is Amazon.Lambda.Model.InvokeResponse)
            {
                // The trace link for an invoke is its AWS request ID.
                string requestId = response.ResponseMetadata.RequestId;
                List<string> traceLinks = new List<string>();
                traceLinks.Add(requestId);
                span.SetTag(CommonTags.TRACE_LINKS, traceLinks);
            }
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
