// Stand-in for the AWSSDK.KinesisFirehose (v3) package, which NuGet here does not serve: only the put-record models the agent reads.
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.KinesisFirehose.Model
{
    public class PutRecordRequest : AmazonWebServiceRequest
    {
        public string DeliveryStreamName { get; set; }

        public Record Record { get; set; }
    }

    public class PutRecordBatchRequest : AmazonWebServiceRequest
    {
        public string DeliveryStreamName { get; set; }

        public List<Record> Records { get; set; } = new List<Record>();
    }

    public class Record
    {
        public MemoryStream Data { get; set; }
    }

    public class PutRecordResponse : AmazonWebServiceResponse
    {
        public string RecordId { get; set; }
    }

    public class PutRecordBatchResponse : AmazonWebServiceResponse
    {
    }
}
