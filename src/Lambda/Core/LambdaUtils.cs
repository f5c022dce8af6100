using System;
using Renmelor.Agent.Trace.Model;

namespace Renmelor.Agent.Lambda.Core
{
    public static class LambdaUtils
    {
        /// <summary>
        /// Response header with which a called service names the resource that served the call.
        /// </summary>
        public const string RESOURCE_NAME_HEADER = "x-renmelor-resource-name";

        public const string TRIGGER_DOMAIN_NAME_TAG = RenmelorSpanContextKeys.TRIGGER_DOMAIN_NAME_TAG;
        public const string TRIGGER_CLASS_NAME_TAG = RenmelorSpanContextKeys.TRIGGER_CLASS_NAME_TAG;
        public const string TRIGGER_OPERATION_NAME_TAG = RenmelorSpanContextKeys.TRIGGER_OPERATION_NAME_TAG;

        public static long GetCurrentTimeinMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A time of unspecified kind is taken as UTC, as the Lambda events give it.
        /// </summary>
        public static long GetTimestampinMillis(DateTime time)
        {
            if (time.Kind == DateTimeKind.Unspecified)
            {
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            }
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The Lambda runtime sets AWS_LAMBDA_FUNCTION_NAME for the function's process.
        /// </summary>
        public static bool IsRunningOnAWS()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_NAME"));
        }
    }
}
