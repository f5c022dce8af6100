namespace Renmelor.Agent.Trace.Model
{
    /// <summary>
    /// Keys under which span context and trigger information travel between services: the span
    /// id attribute written into DynamoDB items, and the trigger tags put in the ClientContext
    /// "custom" map of a Lambda invoke.
    /// </summary>
    public static class RenmelorSpanContextKeys
    {
        public const string SPAN_ID_KEY = "x-renmelor-span-id";
        public const string TRIGGER_CLASS_NAME_TAG = "x-renmelor-trigger-class-name";
        public const string TRIGGER_DOMAIN_NAME_TAG = "x-renmelor-trigger-domain-name";
        public const string TRIGGER_OPERATION_NAME_TAG = "x-renmelor-trigger-operation-name";
    }
}
