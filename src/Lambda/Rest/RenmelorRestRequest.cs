/*
 * Describes one REST call: a required, non-blank resource URI, a method, and a body that is turned
 * into JSON on first request.
 */
using System;

namespace Renmelor.Agent.Lambda.Rest
{
    class RenmelorRestRequest : IRenmelorRestRequest
    {
        private string _serializedJsonString;

        public RenmelorRestRequest(string resourceUri)
        {
            if (string.IsNullOrWhiteSpace(resourceUri))
                throw new ArgumentNullException("resourceUri", "The resource URI must be a populated string");

            ResourceUri = resourceUri;
        }

        public RenmelorRestMethod Method { get; set; }

        public string ResourceUri { get; }

        public object Body { get; set; }

        public string GetContentAsJsonString()
        {
            if (Body == null)
            {
                return null;
            }
            else
            {
                // The JSON is cached after the first call, so later changes to Body are not
                // reflected; a null Body returns null and leaves any cached JSON as it is.
                if (_serializedJsonString == null)
                {
                    _serializedJsonString = RenmelorSerializer.Serialize(Body);
                }
                return _serializedJsonString;
            }
        }
    }
}
