/*
 * Span tag keys for the SQS queue name, a single message body and batched bodies.
 */
namespace Renmelor.Agent.Lambda.Instrumentation.AWS.SQS
{
    internal static class SQSTags
    {
        public static string QUEUE_NAME = "aws.sqs.queue.name";
        public static string MESSAGE = "aws.sqs.message";
        public static string MESSAGES = "aws.sqs.messages";
    }
}
