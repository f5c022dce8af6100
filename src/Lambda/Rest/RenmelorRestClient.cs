/*
 * Sends JSON POST requests to a fixed base address through one HttpClient per instance. Its
 * default headers accept JSON and carry Authorization with ApiKey followed by the key.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Renmelor.Agent.Core.Logging;

namespace Renmelor.Agent.Lambda.Rest
{
    class RenmelorRestClient : IRenmelorRestClient
    {
        private readonly HttpClient _httpClient;

        public RenmelorRestClient(string baseAddress, string _apiKey) : this(new Uri(baseAddress), _apiKey)
        {
        }

        public RenmelorRestClient(Uri baseAddress, string _apiKey)
        {
            _httpClient = new HttpClient
            {
                BaseAddress = baseAddress
            };

            _httpClient.DefaultRequestHeaders.ConnectionClose = false;
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            _httpClient.DefaultRequestHeaders.Add("Authorization", "ApiKey " + _apiKey);
        }

        public Uri BaseUrl
        {
            get
            {
                return _httpClient.BaseAddress;
            }
        }

        /// <summary>
        /// Only POST requests are sent; any other method returns null without a network call. The
        /// body comes from GetContentAsJsonString, and the response body is read in full. An error
        /// status code is returned inside the result rather than thrown.
        /// </summary>
        public async Task<IRenmelorRequestResult> ExecutePostAsync(IRenmelorRestRequest renmelorRestRequest)
        {
            if (renmelorRestRequest.Method == RenmelorRestMethod.POST)
            {
                var content = new StringContent(renmelorRestRequest.GetContentAsJsonString(), Encoding.UTF8, "application/json");
                // ResourceUri is resolved against the client's BaseAddress.
                var response = await _httpClient.PostAsync(renmelorRestRequest.ResourceUri, content);

                string responseContent = await response.Content.ReadAsStringAsync();

                return new RenmelorRequestResult(response, responseContent);
            }

            return null;
        }
    }
}
