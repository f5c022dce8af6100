/*
 * Defines the per-service hooks the AWS pipeline handler calls around each SDK request. The naming
 * and tagging properties are read when the span is created, ProcessRequest runs before the call,
 * and ProcessResponse or ProcessError runs afterwards. Subclasses override the virtual properties
 * to replace the generic defaults, while static helpers derive a region and collect unique links.
 */
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    internal abstract class IAWSSDKProcessor
    {
        public static readonly string RENMELOR_SPAN_HANDLER_CONTEXT_KEY = "RENMELOR::SPAN";

        public virtual string ClassName
        {
            get
            {
                return "AWSServiceRequest";
            }
        }

        public virtual string DomainName
        {
            get
            {
                return "AWS";
            }
        }

        public virtual string AwsServiceName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Null means no service-name tag is written when the span is built.
        /// </summary>
        public virtual string NormalizedAwsServiceName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Derives the span name from the request's runtime type by removing a trailing "Request";
        /// for example GetItemRequest becomes GetItem, while a type without that suffix keeps its
        /// full name.
        /// </summary>
        public virtual string OperationName(IAmazonWebServiceRequest request)
        {
            string operation = request.GetType().Name;
            if (operation.EndsWith("Request"))
            {
                operation = operation.Substring(0, operation.Length - "Request".Length);
            }
            return operation;
        }

        public abstract void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span);

        public abstract void ProcessResponse(IRequest generatedRequest, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span);

        public abstract void ProcessError(Exception exception, StandardRenmelorSpan span);

        /// <summary>
        /// Matches a single host label shaped like a region code: two lowercase letters, one or
        /// more hyphen-joined words, then a hyphen and digits, e.g. eu-central-1 or us-gov-west-1,
        /// but not amazonaws or localhost.
        /// </summary>
        private static readonly Regex REGION_LABEL = new Regex(@"^[a-z]{2}(-[a-z]+)+-\d+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The region label of an AWS endpoint host ("dynamodb.us-east-1.amazonaws.com" gives
        /// "us-east-1"); for any other endpoint (a local one such as 127.0.0.1) the region the
        /// request was signed for, then AWS_REGION / AWS_DEFAULT_REGION.
        /// </summary>
        protected static string GetRegion(IRequest request)
        {
            string host = request.Endpoint?.Host;
            if (!String.IsNullOrEmpty(host))
            {
                foreach (string label in host.Split('.'))
                {
                    if (REGION_LABEL.IsMatch(label))
                    {
                        return label;
                    }
                }
            }
            // The fallbacks run in a fixed order and the first non-empty value wins; the result is
            // null when all are empty and neither environment variable is set.
            if (!String.IsNullOrEmpty(request.DeterminedSigningRegion))
            {
                return request.DeterminedSigningRegion;
            }
            if (!String.IsNullOrEmpty(request.AuthenticationRegion))
            {
                return request.AuthenticationRegion;
            }
            if (request.AlternateEndpoint != null)
            {
                return request.AlternateEndpoint.SystemName;
            }
            string region = Environment.GetEnvironmentVariable("AWS_REGION");
            return String.IsNullOrEmpty(region) ? Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION") : region;
        }

        /// <summary>
        /// Appends link only if an equal string is not already present, so repeated calls keep each
        /// link once, in first-seen order.
        /// </summary>
        protected static void AddLink(List<string> links, string link)
        {
            if (!links.Contains(link))
            {
                links.Add(link);
            }
        }
    }
}
