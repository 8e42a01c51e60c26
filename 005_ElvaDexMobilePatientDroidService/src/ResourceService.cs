/*
 * Fetches a named resource for a culture through ApiService. Unlike the attachment and report
 * calls, it has no share-code route: every request sends the session and client id headers. On
 * failure it throws HttpException with the server's Message when the body parses to one, the raw
 * body otherwise, and a message naming the resource when the body is empty.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ServiceConsumer;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    using static ElvaDex.Mobile.Patient.Cores.RaltaBex;

    public class ResourceService : IResourceService
    {
        public async Task<Resource> Get(string name, string culture)
        {
            // Only name is checked. A null culture leaves the path ending in a slash, for example
            // api/v1/resources/labels/.
            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("Resource Name is not specified");
            }

            // The reset keeps headers and parameters from an earlier request from being sent
            // again.
            ApiService.Headers = new Dictionary<string, string>();
            ApiService.Parameters = new Dictionary<string, object>();
            var url = "api/v1/resources/" + name + "/" + culture;

            ApiService.Headers.Add("Authorization", SessionManager.SessionID);
            ApiService.Headers.Add("ClientId", RaltaBex.ClientId);

            var response = await ApiService.ExecuteAsync<Resource>(url, Method.GET);

            if (response.StatusCode == HttpStatusCode.OK
                || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage responseMessage = null;
                try
                {
                    // A body that is not JSON leaves responseMessage null, so the raw body is used
                    // instead.
                    responseMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);

                }
                catch (Exception ex)
                {
                }

                if (responseMessage != null && !string.IsNullOrWhiteSpace(responseMessage.Message))
                {
                    throw new HttpException(responseMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            // For example, name labels gives "Unable to get resource labels".
            throw new HttpException("Unable to get resource " + name, response.StatusCode, response.ErrorMessage);
        }
    }
}
