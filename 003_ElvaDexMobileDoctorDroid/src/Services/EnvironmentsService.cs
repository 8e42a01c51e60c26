/*
 * Fetches environment data from a server and the user agreement document. Get builds its own
 * RestClient for the given base URL and turns RestSharp's callback-style ExecuteAsync into an
 * awaitable task. GetAgreement goes through the shared ServiceConsumer.ApiService, clearing its
 * headers and parameters first. It returns a saved PDF path, a data URI, or an empty string.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RestSharp;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class EnvironmentsService:IEnvironmentsService
    {
        public async Task<ElvaDexServer> Get(string url)
        {
            var request = new RestRequest("api/v1/environment/all", Method.GET) { RequestFormat = DataFormat.Json };
            // The callback is SetResult, so the await below resumes once RestSharp delivers any
            // response, failed ones included.
            var taskCompletion = new TaskCompletionSource<IRestResponse>();
            // Timeout is in milliseconds, so the limit is 10 seconds.
            var client = new RestClient(new Uri(url)) { Timeout = 10000 };
            RestClientExtensions.ExecuteAsync<ElvaDexServer>(client, request, taskCompletion.SetResult);
            var httpResponseMessage = await taskCompletion.Task;

            var result = httpResponseMessage;

            if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
            {
                return (result as IRestResponse<ElvaDexServer>).Data;
            }
            // Status 0 is what RestSharp reports when no HTTP response arrived, and it is treated
            // like 404.
            if (result.StatusCode == HttpStatusCode.NotFound || result.StatusCode == 0)
            {
                throw new HttpException(AlertMessages.UnableToConnectServer, result.StatusCode, result.ErrorMessage);
            }

            // For other failures the transport error text is preferred over the generic
            // connectivity message.
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                throw new HttpException(result.ErrorMessage, result.StatusCode, result.ErrorMessage);
            }
            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, result.StatusCode, result.ErrorMessage);
        }

        public async Task<string> GetAgreement()
        {
            // Resetting the shared dictionaries keeps headers or parameters from earlier calls out
            // of this unauthenticated request.
            ServiceConsumer.ApiService.Headers = new System.Collections.Generic.Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new System.Collections.Generic.Dictionary<string, object>();

            var url = "api/v1/environment/agreement";

            var result = await ServiceConsumer.ApiService.ExecuteAsync<HttpRequestMessage>(url, Method.GET);

            if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
            {
                if (result.RawBytes == null || result.RawBytes.Length == 0 || string.IsNullOrEmpty(result.ContentType))
					return string.Empty;

                // For example, "application/pdf" splits into "application" and "pdf", and the
                // second part decides the branch.
                var type = result.ContentType.Split('/');

                if (type[1].ToLower().Equals("pdf"))
				{
					var bytes = result.RawBytes;
					var SAVED_PDF_FOLDER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					// Written as agreement.pdf in the personal folder, replacing the copy from any
					// earlier call.
					string filepath = System.IO.Path.Combine(SAVED_PDF_FOLDER_PATH, "agreement." + type[1]);
					File.WriteAllBytes(filepath, bytes);
					var path = filepath;
					return path;
				}

				// Non-PDF content is returned inline, for example "text/html" becomes
				// "data:text/html;base64,…".
				var doc = $"data:{result.ContentType};base64,{Convert.ToBase64String(result.RawBytes)}";

                return doc;
            }

            return string.Empty;


        }
    }
}
