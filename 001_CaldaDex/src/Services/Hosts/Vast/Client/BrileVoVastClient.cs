using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CaldaDex.Services.Hosts.Vast.Client
{
    /// <summary>
    /// Typed client for the Vast.ai REST API (the calls the hosting provider makes). The HttpClient
    /// comes from the HttpClientFactory with the retry and auth handlers; the client carries its own
    /// BaseUrl, read from CALDADEX_VAST_URL first.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NSwag", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class BrileVoVastClient
    {
        private string _baseUrl = Environment.GetEnvironmentVariable("CALDADEX_VAST_URL") ?? "https://console.vast.ai";
        private readonly HttpClient _httpClient;
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings();

        public BrileVoVastClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            set { _baseUrl = value; }
        }

        /// <summary>search offers (PUT /api/v0/search/asks/)</summary>
        public Task<SearchOffersResponse> SearchAsksAsync(SearchOffersRequest body, CancellationToken cancellationToken = default)
            => SendAsync<SearchOffersResponse>(HttpMethod.Put, "api/v0/search/asks/", body, cancellationToken);

        /// <summary>create instance by accepting an offer (PUT /api/v0/asks/{id}/)</summary>
        public Task<CreateInstanceResponse> AcceptAskAsync(int id, CreateInstanceRequest body, CancellationToken cancellationToken = default)
            => SendAsync<CreateInstanceResponse>(HttpMethod.Put, $"api/v0/asks/{Uri.EscapeDataString(id.ToString(System.Globalization.CultureInfo.InvariantCulture))}/", body, cancellationToken);

        /// <summary>show instances (GET /api/v0/instances/)</summary>
        public Task<InstanceListResponse> ListInstancesAsync(CancellationToken cancellationToken = default)
            => SendAsync<InstanceListResponse>(HttpMethod.Get, "api/v0/instances/", null, cancellationToken);

        /// <summary>show instance (GET /api/v0/instances/{id}/)</summary>
        public Task<InstanceResponse> GetInstanceAsync(int id, CancellationToken cancellationToken = default)
            => SendAsync<InstanceResponse>(HttpMethod.Get, $"api/v0/instances/{Uri.EscapeDataString(id.ToString(System.Globalization.CultureInfo.InvariantCulture))}/", null, cancellationToken);

        /// <summary>manage instance state (PUT /api/v0/instances/{id}/)</summary>
        public Task<InstanceStateResponse> SetInstanceStateAsync(int id, InstanceStateRequest body, CancellationToken cancellationToken = default)
            => SendAsync<InstanceStateResponse>(HttpMethod.Put, $"api/v0/instances/{Uri.EscapeDataString(id.ToString(System.Globalization.CultureInfo.InvariantCulture))}/", body, cancellationToken);

        /// <summary>destroy instance (DELETE /api/v0/instances/{id}/)</summary>
        public Task<DestroyInstanceResponse> DestroyInstanceAsync(int id, CancellationToken cancellationToken = default)
            => SendAsync<DestroyInstanceResponse>(HttpMethod.Delete, $"api/v0/instances/{Uri.EscapeDataString(id.ToString(System.Globalization.CultureInfo.InvariantCulture))}/", null, cancellationToken);

        /// <summary>attach ssh key (POST /api/v0/instances/{id}/ssh/)</summary>
        public Task<AttachSshKeyResponse> AttachSshKeyAsync(int id, AttachSshKeyRequest body, CancellationToken cancellationToken = default)
            => SendAsync<AttachSshKeyResponse>(HttpMethod.Post, $"api/v0/instances/{Uri.EscapeDataString(id.ToString(System.Globalization.CultureInfo.InvariantCulture))}/ssh/", body, cancellationToken);

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, new Uri(BaseUrl.TrimEnd('/') + "/" + path, UriKind.RelativeOrAbsolute));
            request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body, _settings);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            var headers = new Dictionary<string, IEnumerable<string>>();
            foreach (var item in response.Headers)
                headers[item.Key] = item.Value;
            if (response.Content != null)
            {
                foreach (var item in response.Content.Headers)
                    headers[item.Key] = item.Value;
            }

            var status = (int)response.StatusCode;
            var responseText = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (status == 200)
            {
                try
                {
                    var result = JsonConvert.DeserializeObject<T>(responseText, _settings);
                    if (result == null)
                        throw new ApiException("Response was null which was not expected.", status, responseText, headers, null);
                    return result;
                }
                catch (JsonException exception)
                {
                    var message = "Could not deserialize the response body string as " + typeof(T).FullName + ".";
                    throw new ApiException(message, status, responseText, headers, exception);
                }
            }

            throw new ApiException("The HTTP status code of the response was not expected (" + status + ").", status, responseText, headers, null);
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NSwag", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ApiException : Exception
    {
        public int StatusCode { get; private set; }

        public string? Response { get; private set; }

        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; private set; }

        public ApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception? innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + ((response == null) ? "(null)" : response.Substring(0, response.Length >= 512 ? 512 : response.Length)), innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }

        public override string ToString()
        {
            return string.Format("HTTP Response: \n\n{0}\n\n{1}", Response, base.ToString());
        }
    }
}
