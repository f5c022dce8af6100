/*
 * Tags SES send calls: SendEmail, SendRawEmail and SendTemplatedEmail. All three are marked WRITE
 * and tagged with the source address. Two flags gate the rest: destinations are recorded by
 * default, and mail content (subject, body, template data) is masked by default. The response and
 * error hooks add nothing, and OperationName is not overridden.
 */
using System;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Instrumentation.AWS.Lambda;
using Renmelor.Agent.Trace.Model;
using Renmelor.Agent.Trace.Span;

namespace Renmelor.Agent.Lambda.Instrumentation.AWS.SES {
    internal static class SESTags {
        public static string SOURCE = "aws.ses.mail.source";
        public static string DESTINATION = "aws.ses.mail.destination";
        public static string SUBJECT = "aws.ses.mail.subject";
        public static string BODY = "aws.ses.mail.body";
        public static string TEMPLATE_NAME = "aws.ses.mail.template.name";
        public static string TEMPLATE_ARN = "aws.ses.mail.template.arn";
        public static string TEMPLATE_DATA = "aws.ses.mail.template.data";
    }
    
    internal class SESProcessor : IAWSSDKProcessor
    {

        /// <summary>
        /// The defaults are asymmetric: MASK_MAIL is true, so content is tagged only when the
        /// property is set to false, while MASK_DESTINATION is false.
        /// </summary>
        private bool MASK_MAIL = PropertyUtils.GetBoolProperty(ConfigurationConstants.SES_MASK_MAIL, true);
        private bool MASK_DESTINATION = PropertyUtils.GetBoolProperty(ConfigurationConstants.SES_MASK_DESTINATION, false);

        public override string ClassName
        {
            get { return "AWS-SES"; }
        }

        public override string DomainName
        {
            get { return "Messaging"; }
        }

        public override string AwsServiceName
        {
            get { return "AmazonSES"; }
        }

        public override string NormalizedAwsServiceName
        {
            get { return "AWS-SES"; }
        }
        
        public override void ProcessRequest(IAmazonWebServiceRequest request, StandardRenmelorSpan span)
        {
            if (request is Amazon.SimpleEmail.Model.SendEmailRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");

                span.SetTag(SESTags.SOURCE, ((Amazon.SimpleEmail.Model.SendEmailRequest) request).Source);

                if (!MASK_DESTINATION)
                {
                    // The whole Destination object, with its to, cc and bcc lists, goes into one
                    // tag.
                    span.SetTag(SESTags.DESTINATION, ((Amazon.SimpleEmail.Model.SendEmailRequest) request).Destination);
                }

                if (!MASK_MAIL)
                {
                    span.SetTag(SESTags.SUBJECT, ((Amazon.SimpleEmail.Model.SendEmailRequest) request).Message.Subject);
                    span.SetTag(SESTags.BODY, ((Amazon.SimpleEmail.Model.SendEmailRequest) request).Message.Body);
                }
            }
            else if (request is Amazon.SimpleEmail.Model.SendRawEmailRequest)
            {
                // A raw email has no separate subject or body here, so only the source and
                // destination list are tagged; the raw message data is never recorded.
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");

                span.SetTag(SESTags.SOURCE, ((Amazon.SimpleEmail.Model.SendRawEmailRequest) request).Source);

                if (!MASK_DESTINATION)
                {
                    span.SetTag(SESTags.DESTINATION, ((Amazon.SimpleEmail.Model.SendRawEmailRequest) request).Destinations);
                }
            }
            else if (request is Amazon.SimpleEmail.Model.SendTemplatedEmailRequest)
            {
                span.SetTag(CommonTags.OPERATION_TYPE, "WRITE");
                
                span.SetTag(SESTags.SOURCE, ((Amazon.SimpleEmail.Model.SendTemplatedEmailRequest) request).Source);

                if (!MASK_DESTINATION)
                {
                    span.SetTag(SESTags.DESTINATION, ((Amazon.SimpleEmail.Model.SendTemplatedEmailRequest) request).Destination);
                }

                // Template name and ARN are tagged whatever the masking setting; only the template
                // data counts as mail content.
                span.SetTag(SESTags.TEMPLATE_NAME, ((Amazon.SimpleEmail.Model.SendTemplatedEmailRequest) request).Template);
                span.SetTag(SESTags.TEMPLATE_ARN, ((Amazon.SimpleEmail.Model.SendTemplatedEmailRequest) request).TemplateArn);

                if (!MASK_MAIL)
                {
                    span.SetTag(SESTags.TEMPLATE_DATA, ((Amazon.SimpleEmail.Model.SendTemplatedEmailRequest) request).TemplateData);
                }
            }
        }

        public override void ProcessResponse(IRequest generatedRequest, Amazon.Runtime.AmazonWebServiceResponse response,
            IWebResponseData httpResponse, StandardRenmelorSpan span)
        {
        }

        public override void ProcessError(Exception exception, StandardRenmelorSpan span)
        {
        }
    }
}
