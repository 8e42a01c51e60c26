// The apps' own REST helper that their Android services call as ServiceConsumer.ApiService. This one
// file is compiled into both Android parts (003 with DOCTOR, 005 with PATIENT), each reading its own
// app's RaltaBex for the server address and the default timeout.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using ElvaDex.Mobile.Doctor.Droid.Serializers;
#if PATIENT
using RaltaBex = ElvaDex.Mobile.Patient.Cores.RaltaBex;
#else
using RaltaBex = ElvaDex.Mobile.Doctor.Cores.RaltaBex;
#endif

namespace ServiceConsumer
{
    /// <summary>
    /// One shared client: callers set Headers and Parameters, then execute a resource relative to
    /// the app's current server address. Typed results are read from the body with Newtonsoft.
    /// </summary>
    public static class ApiService
    {
        private static RestClient _client;

        public static Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public static Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Starts a new client at the current server address, with no headers or parameters.
        /// </summary>
        public static void Refresh()
        {
            _client = null;
            Headers = new Dictionary<string, string>();
            Parameters = new Dictionary<string, object>();
        }

        public static Task<IRestResponse> ExecuteAsync(string resource, Method method, object body = null, int? timeout = null)
        {
            return Client().ExecuteAsync(Request(resource, method, body, timeout), CancellationToken.None);
        }

        public static async Task<IRestResponse<T>> ExecuteAsync<T>(string resource, Method method, object body = null)
        {
            return Typed<T>(await ExecuteAsync(resource, method, body));
        }

        public static IRestResponse<T> Execute<T>(string resource, Method method, int? timeout = null)
        {
            return Typed<T>(Client().Execute(Request(resource, method, null, timeout)));
        }

#if PATIENT
        private static int DefaultTimeout => RaltaBex.Timeout;
#else
        private static int DefaultTimeout => RaltaBex.RestClientTimeout;
#endif

        private static RestClient Client()
        {
#if PATIENT
            var url = RaltaBex.ElvaDexServer;
            if (string.IsNullOrEmpty(url)) url = RaltaBex.ElvaDexServerTemp;
#else
            var url = RaltaBex.ElvaDexServer?.Url;
            if (string.IsNullOrEmpty(url)) url = RaltaBex.ElvaDexServerUrlTemp;
#endif
            var baseUrl = new Uri(url);
            if (_client == null || _client.BaseUrl != baseUrl)
                _client = new RestClient(baseUrl);
            return _client;
        }

        private static IRestRequest Request(string resource, Method method, object body, int? timeout)
        {
            var request = new RestRequest(resource, method)
            {
                RequestFormat = DataFormat.Json,
                JsonSerializer = new JsonSerializer(),
                Timeout = timeout ?? DefaultTimeout
            };
            foreach (var header in Headers)
                request.AddHeader(header.Key, header.Value);
            foreach (var parameter in Parameters)
                request.AddParameter(parameter.Key, parameter.Value);
            if (body != null)
                request.AddJsonBody(body);
            return request;
        }

        /// <summary>
        /// Data stays default when the body is empty or not of type T (an error body, a PDF).
        /// </summary>
        private static IRestResponse<T> Typed<T>(IRestResponse response)
        {
            var typed = (RestResponse<T>)(RestResponse)response;
            try
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                    typed.Data = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(response.Content);
            }
            catch (Exception)
            {
            }
            return typed;
        }
    }
}
