// Stand-in for the Amazon.Lambda.KinesisEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System;
using System.Collections.Generic;
using System.IO;

namespace Amazon.Lambda.KinesisEvents
{
    public class KinesisEvent
    {
        public IList<KinesisEventRecord> Records { get; set; }

        public class KinesisEventRecord
        {
            public string EventId { get; set; }

            public string EventName { get; set; }

            public string EventSource { get; set; }

            /// <summary>
            /// The stream ARN, "arn:aws:kinesis:region:account:stream/Name" (JSON "eventSourceARN").
            /// </summary>
            public string EventSourceARN { get; set; }

            public string AwsRegion { get; set; }

            public Record Kinesis { get; set; }
        }

        /// <summary>
        /// The Kinesis payload of a record; Data is decoded from base64.
        /// </summary>
        public class Record
        {
            public string PartitionKey { get; set; }

            public string SequenceNumber { get; set; }

            public MemoryStream Data { get; set; }
        }
    }
}
