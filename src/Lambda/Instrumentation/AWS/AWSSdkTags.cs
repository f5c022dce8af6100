namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    /// <summary>
    /// Tag names shared by all AWS SDK spans.
    /// </summary>
    internal static class AWSSdkTags
    {
        /// <summary>
        /// Name tag for AWS service name
        /// </summary>
        public static string SERVICE_NAME = "aws.service.name";
        /// <summary>
        /// Name tag for request name
        /// </summary>
        public static string REQUEST_NAME = "aws.request.name";
    }
}
