// Stand-in for the AWSSDK.Kinesis (v3) package, which NuGet here does not serve: only the request and response models the agent reads.
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.Kinesis.Model
{
    /// <summary>
    /// Empty here, while the SDK's GetRecordsRequest carries ShardIterator and Limit.
    /// </summary>
    public class GetRecordsRequest : AmazonWebServiceRequest
    {
    }

    public class PutRecordRequest : AmazonWebServiceRequest
    {
        public string StreamName { get; set; }

        public MemoryStream Data { get; set; }

        public string PartitionKey { get; set; }
    }

    public class PutRecordsRequest : AmazonWebServiceRequest
    {
        public string StreamName { get; set; }

        public List<PutRecordsRequestEntry> Records { get; set; } = new List<PutRecordsRequestEntry>();
    }

    public class PutRecordsRequestEntry
    {
        public MemoryStream Data { get; set; }

        public string PartitionKey { get; set; }
    }

    public class PutRecordResponse : AmazonWebServiceResponse
    {
        public string ShardId { get; set; }

        public string SequenceNumber { get; set; }
    }

    public class PutRecordsResponse : AmazonWebServiceResponse
    {
        public List<PutRecordsResultEntry> Records { get; set; } = new List<PutRecordsResultEntry>();
    }

    /// <summary>
    /// Lacks the SDK's ErrorCode and ErrorMessage.
    /// </summary>
    public class PutRecordsResultEntry
    {
        public string ShardId { get; set; }

        public string SequenceNumber { get; set; }
    }
}
