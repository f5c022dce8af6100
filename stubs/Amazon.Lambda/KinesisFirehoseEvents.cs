// Stand-in for the Amazon.Lambda.KinesisFirehoseEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Amazon.Lambda.KinesisFirehoseEvents
{
    /// <summary>
    /// A Firehose data-transformation event.
    /// </summary>
    public class KinesisFirehoseEvent
    {
        public string DeliveryStreamArn { get; set; }

        public string Region { get; set; }

        public IList<FirehoseRecord> Records { get; set; }

        public class FirehoseRecord
        {
            public string RecordId { get; set; }

            /// <summary>
            /// Arrival time in epoch milliseconds (JSON "approximateArrivalTimestamp").
            /// </summary>
            [JsonPropertyName("approximateArrivalTimestamp")]
            public long ApproximateArrivalEpoch { get; set; }

            /// <summary>
            /// The record data as sent, still base64 (JSON "data").
            /// </summary>
            [JsonPropertyName("data")]
            public string Base64EncodedData { get; set; }
        }
    }
}
