using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using System;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    /// <summary>
    /// Base for per-service hooks that the pipeline handler calls before the request, after the
    /// response and on error.
    /// </summary>
    internal abstract class IAWSSDKProcessor
    {
        /// <summary>
        /// Key under which a span is stored in a handler context.
        /// </summary>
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

        public virtual string NormalizedAwsServiceName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Derives the span name from the SDK request type, e.g. "PutItemRequest" gives "PutItem".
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

        public abstract void ProcessRequest(IAmazonWebServiceRequest generatedRequest, StandardRenmelorSpan span);

        public abstract void ProcessResponse(IRequest generatedRequest, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span);

        public abstract void ProcessError(Exception exception, StandardRenmelorSpan span);
    }
}
