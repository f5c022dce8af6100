// Stand-in for the Amazon.Lambda.APIGatewayEvents package, which NuGet here does not serve: only the members the trigger tags and handlers use.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Amazon.Lambda.APIGatewayEvents
{
    /// <summary>
    /// An API Gateway REST API proxy integration request.
    /// </summary>
    public class APIGatewayProxyRequest
    {
        public string Resource { get; set; }

        public string Path { get; set; }

        public IDictionary<string, string> Headers { get; set; }
    }

    /// <summary>
    /// The response a proxy integration handler returns; written with API Gateway's names.
    /// </summary>
    public class APIGatewayProxyResponse
    {
        [JsonPropertyName("statusCode")]
        public int StatusCode { get; set; }

        [JsonPropertyName("headers")]
        public IDictionary<string, string> Headers { get; set; }

        [JsonPropertyName("body")]
        public string Body { get; set; }

        [JsonPropertyName("isBase64Encoded")]
        public bool IsBase64Encoded { get; set; }
    }

    /// <summary>
    /// The request a custom (TOKEN or REQUEST) authorizer receives.
    /// </summary>
    public class APIGatewayCustomAuthorizerRequest
    {
        /// <summary>
        /// arn:aws:execute-api:region:account:apiId/stage/method/resourcePath
        /// </summary>
        public string MethodArn { get; set; }
    }
}
