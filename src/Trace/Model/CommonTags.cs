namespace Renmelor.Agent.Trace.Model
{
    /// <summary>
    /// Tag names shared by every kind of span (HTTP, AWS SDK, trigger tags of the root span).
    /// </summary>
    public static class CommonTags
    {
        public const string OPERATION_TYPE = "operation.type";
        public const string TOPOLOGY_VERTEX = "topology.vertex";
        public const string TRACE_LINKS = "trace.links";
        public const string TRIGGER_CLASS_NAME = "trigger.className";
        public const string TRIGGER_DOMAIN_NAME = "trigger.domainName";
        public const string TRIGGER_OPERATION_NAMES = "trigger.operationNames";
    }
}
