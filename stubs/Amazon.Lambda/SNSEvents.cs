// Stand-in for the Amazon.Lambda.SNSEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System;
using System.Collections.Generic;

namespace Amazon.Lambda.SNSEvents
{
    public class SNSEvent
    {
        public IList<SNSRecord> Records { get; set; }

        public class SNSRecord
        {
            public string EventSource { get; set; }

            public SNSMessage Sns { get; set; }
        }

        public class SNSMessage
        {
            public string MessageId { get; set; }

            public string TopicArn { get; set; }

            public string Subject { get; set; }

            public string Message { get; set; }

            public DateTime Timestamp { get; set; }

            public IDictionary<string, MessageAttribute> MessageAttributes { get; set; }
        }

        public class MessageAttribute
        {
            public string Type { get; set; }

            public string Value { get; set; }
        }
    }
}
