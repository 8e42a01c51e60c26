/*
 * Calls the share endpoints to pre-verify and verify a share code and to create one under the
 * current session. Each method resets the shared ApiService's Headers and Parameters, without
 * calling Refresh as the authentication calls do, and posts its request object as the body. It
 * returns the deserialized data on 200 or 204. Otherwise it throws HttpException with the server's
 * Message, the raw body, or a fixed localized alert when the body is empty. Only Create sends the
 * session and client id headers; the two verify calls go out with empty headers.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class ShareService : IShareService
    {
        /// <summary>
        /// No Authorization header is added, so this call rests only on the data in request.
        /// </summary>
        public async Task<ShareCodePreVerifyResponse> RequestPreVerify(ShareCodePreVerifyRequest request)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var url = "api/v1/share/pre-verify";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<ShareCodePreVerifyResponse>(url, Method.POST, request);
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else if (!string.IsNullOrWhiteSpace(response.Content))
            {
                // A JSON body with a non-blank Message supplies the alert text. A non-JSON body
                // makes DeserializeObject throw; that exception is ignored and the raw text is
                // shown instead.
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception)
                {
                }
                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }
            // Reached only when the status is neither 200 nor 204 and the body is empty or
            // whitespace, such as a status 0 with no response.
            throw new HttpException(AlertMessages.UnableToVerifyShareLink, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Same flow as RequestPreVerify, against the verify endpoint and with the same
        /// UnableToVerifyShareLink fallback.
        /// </summary>
        public async Task<ShareCodeVerifyResponse> RequestVerify(ShareCodeVerifyRequest request)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var url = "api/v1/share/verify";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<ShareCodeVerifyResponse>(url, Method.POST, request);
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception)
                {
                }
                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }
            throw new HttpException(AlertMessages.UnableToVerifyShareLink, response.StatusCode, response.ErrorMessage);
        }

        public async Task<CreateShareCodeResponse> Create(CreateShareCodeRequest request)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // Create is the only share call tied to a session. SessionID goes into Authorization
            // as is, with ClientId alongside it.
            ServiceConsumer.ApiService.Headers.Add("Authorization", RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", RaltaBex.ClientId);

            var url = "api/v1/share";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<CreateShareCodeResponse>(url, Method.POST, request);

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception)
                {
                }
                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }
            // Empty-body failures here use UnableToCreateShare rather than the verify alert.
            throw new HttpException(AlertMessages.UnableToCreateShare, response.StatusCode, response.ErrorMessage);
        }
    }
}
