/*
 * Holds reflection data about the Lambda handler and converts JSON-shaped requests into the
 * handler's request type. A JsonElement or JObject request is turned into a string, encoded as
 * UTF-8 into a stream and passed to _deserializeMethod on _jsonSerializer. Any other request, null
 * included, is returned unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Amazon.Lambda.Core;
using Amazon.Lambda.Serialization.SystemTextJson;
using Newtonsoft.Json.Linq;

namespace Renmelor.Agent.Wrapper.Lambda
{
    internal class LambdaWrapperTypeInfo
    {
        public Type _type { get; set; }
        
        public MethodInfo _methodInfo { get; set; }
       
        public MethodInfo _deserializeMethod { get; set; }
        
        public Type _requestType { get; set; }
        
        public object _jsonSerializer { get; set; }

        public object ResolveRequestObject(object request)
        {
            JsonElement? jsonElement = request as JsonElement?;
            if(jsonElement.HasValue)
            {
                return desriliaze(jsonElement.ToString());
            }
            JObject jObject = request as JObject;
            if(jObject != null)
            {
                return desriliaze(jObject.ToString());
            }
            return request;
        }

        private object desriliaze(string str)
        {
            MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(str));
            // _deserializeMethod must be an instance method of _jsonSerializer's type that takes
            // one Stream argument.
            return _deserializeMethod.Invoke(_jsonSerializer, new object[] { stream });
        }
    }
}
