// Stand-in for the Amazon.Lambda.CloudWatchEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Amazon.Lambda.CloudWatchEvents
{
    /// <summary>
    /// An EventBridge (CloudWatch Events) event whose "detail" is of type T.
    /// </summary>
    public class CloudWatchEvent<T>
    {
        public string Version { get; set; }

        public string Id { get; set; }

        [JsonPropertyName("detail-type")]
        public string DetailType { get; set; }

        public string Source { get; set; }

        public DateTime Time { get; set; }

        public string Region { get; set; }

        public List<string> Resources { get; set; }

        public T Detail { get; set; }
    }
}

namespace Amazon.Lambda.CloudWatchEvents.ScheduledEvents
{
    /// <summary>
    /// The event a scheduled rule sends; its detail is empty.
    /// </summary>
    public class ScheduledEvent : CloudWatchEvent<Detail>
    {
    }

    public class Detail
    {
    }
}
