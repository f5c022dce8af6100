// Stand-in for the AWSSDK.Lambda (v3) package, which NuGet here does not serve: only InvocationType and the Invoke models the agent reads.
using System.IO;
using Amazon.Runtime;

namespace Amazon.Lambda
{
    /// <summary>
    /// How a function is invoked. Converts to and from its string value like the SDK's constants.
    /// </summary>
    public class InvocationType : ConstantClass
    {
        public static readonly InvocationType DryRun = new InvocationType("DryRun");
        public static readonly InvocationType Event = new InvocationType("Event");
        public static readonly InvocationType RequestResponse = new InvocationType("RequestResponse");

        public InvocationType(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Returns the known constant with this value, or a new instance for an unknown one.
        /// </summary>
        public static InvocationType FindValue(string value)
        {
            return FindValue<InvocationType>(value);
        }

        public static implicit operator InvocationType(string value)
        {
            return FindValue(value);
        }
    }
}

namespace Amazon.Lambda.Model
{
    public class InvokeRequest : AmazonWebServiceRequest
    {
        /// <summary>
        /// The client context as JSON text (the SDK base64-encodes it on the wire).
        /// </summary>
        public string ClientContext { get; set; }

        public string FunctionName { get; set; }

        public string Qualifier { get; set; }

        public InvocationType InvocationType { get; set; }

        public MemoryStream Payload { get; set; }
    }

    public class InvokeResponse : AmazonWebServiceResponse
    {
        public MemoryStream Payload { get; set; }
    }
}
