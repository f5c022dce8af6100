// Stand-in for the Amazon.Lambda.DynamoDBEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System.Collections.Generic;

namespace Amazon.Lambda.DynamoDBEvents
{
    /// <summary>
    /// A batch of DynamoDB stream records. The record body is the served SDK's
    /// Amazon.DynamoDBv2.Model.Record (AwsRegion, EventName, Dynamodb with Keys/NewImage/OldImage).
    /// </summary>
    public class DynamoDBEvent
    {
        public IList<DynamodbStreamRecord> Records { get; set; }

        public class DynamodbStreamRecord : Amazon.DynamoDBv2.Model.Record
        {
            /// <summary>
            /// The stream ARN, "arn:aws:dynamodb:region:account:table/Name/stream/label".
            /// </summary>
            public string EventSourceArn { get; set; }
        }
    }
}
