/*
 * Fallback processor for services with no dedicated handler: all three hooks do nothing, so such
 * calls still get a span carrying only the base class's generic name, class and domain tags.
 */
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using System;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    internal class DefaultProcessor : IAWSSDKProcessor
    {
        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }

        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
        }

        public override void ProcessResponse(IRequest request, AmazonWebServiceResponse response, IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
        }
    }
}
