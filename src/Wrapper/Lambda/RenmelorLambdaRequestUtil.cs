using System.Text.Json;
using Amazon.Lambda.Core;
using Newtonsoft.Json.Linq;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Lambda.Rest;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// Requests that are not meant for the handler: empty ones and warm-up pings.
    /// </summary>
    static class RenmelorLambdaRequestUtil
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(RenmelorLambdaRequestUtil));

        /// <summary>
        /// Null, an empty string, JSON null or an empty JSON object, or an ISelfAware request that
        /// says it is empty.
        /// </summary>
        public static bool IsEmptyRequest(object request, ILambdaContext lambdaContext)
        {
            if (request == null)
            {
                return true;
            }
            if (request is ISelfAware)
            {
                return ((ISelfAware)request).IsEmpty();
            }
            if (request is string)
            {
                return ((string)request).Length == 0;
            }
            JToken token = ToJson(request);
            return token == null || token.Type == JTokenType.Null || (token is JObject && !((JObject)token).HasValues);
        }

        public static void OnEmptyRequest(object request, LambdaContext lambdaContext)
        {
            logger.LogDebug("<RenmelorLambdaRequestUtil> Empty request of invocation " + lambdaContext.AwsRequestId + " is not passed to the handler");
        }

        /// <summary>
        /// A warm-up request is a JSON object with "warmup": true; it is answered without calling
        /// the handler.
        /// </summary>
        public static bool CheckAndHandleWarmupRequest(object request, ILambdaContext lambdaContext)
        {
            JObject json = ToJson(request) as JObject;
            JToken warmup = json?.GetValue("warmup", System.StringComparison.OrdinalIgnoreCase);
            if (warmup != null && warmup.Type == JTokenType.Boolean && warmup.Value<bool>())
            {
                logger.LogDebug("<RenmelorLambdaRequestUtil> Warm-up request of invocation " + lambdaContext.AwsRequestId + " is not passed to the handler");
                return true;
            }
            return false;
        }

        private static JToken ToJson(object request)
        {
            try
            {
                if (request is JToken)
                {
                    return (JToken)request;
                }
                string text = request is JsonElement ? ((JsonElement)request).GetRawText()
                    : request as string ?? RenmelorSerializer.Serialize(request);
                return JToken.Parse(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
