// Stand-in for the Amazon.Lambda.SQSEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System.Collections.Generic;

namespace Amazon.Lambda.SQSEvents
{
    public class SQSEvent
    {
        public List<SQSMessage> Records { get; set; }

        public class SQSMessage
        {
            public string MessageId { get; set; }

            public string Body { get; set; }

            /// <summary>
            /// The queue ARN, "arn:aws:sqs:region:account:QueueName" (JSON "eventSourceARN").
            /// </summary>
            public string EventSourceArn { get; set; }

            public string AwsRegion { get; set; }

            public Dictionary<string, string> Attributes { get; set; }

            public Dictionary<string, MessageAttribute> MessageAttributes { get; set; }
        }

        public class MessageAttribute
        {
            public string StringValue { get; set; }

            public string DataType { get; set; }
        }
    }
}
