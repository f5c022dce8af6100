// Stand-in for the AWSSDK.SimpleEmail (v3) package, which NuGet here does not serve: only the send-email models the agent reads.
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.SimpleEmail.Model
{
    /// <summary>
    /// The SDK's request also has ReplyToAddresses, ReturnPath, ConfigurationSetName and Tags; this
    /// stub keeps only sender, recipients and message.
    /// </summary>
    public class SendEmailRequest : AmazonWebServiceRequest
    {
        public string Source { get; set; }

        public Destination Destination { get; set; }

        public Message Message { get; set; }
    }

    public class SendRawEmailRequest : AmazonWebServiceRequest
    {
        public string Source { get; set; }

        public List<string> Destinations { get; set; } = new List<string>();

        public RawMessage RawMessage { get; set; }
    }

    public class SendTemplatedEmailRequest : AmazonWebServiceRequest
    {
        public string Source { get; set; }

        public Destination Destination { get; set; }

        public string Template { get; set; }

        public string TemplateArn { get; set; }

        public string TemplateData { get; set; }
    }

    public class Destination
    {
        public List<string> ToAddresses { get; set; } = new List<string>();

        public List<string> CcAddresses { get; set; } = new List<string>();

        public List<string> BccAddresses { get; set; } = new List<string>();
    }

    public class Message
    {
        public Content Subject { get; set; }

        public Body Body { get; set; }
    }

    public class Content
    {
        public string Data { get; set; }

        public string Charset { get; set; }
    }

    public class Body
    {
        public Content Html { get; set; }

        public Content Text { get; set; }
    }

    public class RawMessage
    {
        public MemoryStream Data { get; set; }
    }
}
