// Stand-in for the Amazon.Lambda.CloudWatchLogsEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Serialization;

namespace Amazon.Lambda.CloudWatchLogsEvents
{
    /// <summary>
    /// A CloudWatch Logs subscription event: {"awslogs": {"data": "base64 of gzipped JSON"}}.
    /// </summary>
    public class CloudWatchLogsEvent
    {
        public Log Awslogs { get; set; }

        public class Log
        {
            [JsonPropertyName("data")]
            public string EncodedData { get; set; }

            /// <summary>
            /// Base64-decodes and gunzips the data, giving the JSON text of the log batch
            /// (logGroup, logStream, logEvents, ...).
            /// </summary>
            public string DecodeData()
            {
                if (string.IsNullOrEmpty(EncodedData))
                {
                    return EncodedData;
                }
                byte[] compressed = Convert.FromBase64String(EncodedData);
                using (var input = new MemoryStream(compressed))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
