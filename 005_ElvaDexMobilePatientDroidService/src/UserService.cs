/*
 * Calls the signed-in user's account endpoints, which fetch the user record and register this
 * device's push token. Both methods reset the shared ServiceConsumer.ApiService headers and
 * parameters, add the session id and client id, await the request, and treat 200 or 204 as
 * success. A failure becomes an HttpException that carries the server's Message text when the body
 * parses to one. Otherwise it carries the raw body, or a localized fallback when the body is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RestSharp;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Newtonsoft.Json;
namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class UserService : IUserService
    {
        /// <summary>
        /// Returns the deserialized User; on 204 Data is whatever an empty body yields, so callers
        /// should not assume it is set.
        /// </summary>
        public async Task<User> Get()
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            var actionName = $"api/v1/user";
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            var response = await ServiceConsumer.ApiService.ExecuteAsync<User>(actionName, Method.GET);
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage responseMessage = null;
                try
                {
                    // Parse failures are swallowed so that a non-JSON error body still reaches the
                    // raw-body fallback below.
                    responseMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                // A parsed object with a blank Message is skipped, and the raw body is used
                // instead.
                if (responseMessage != null && !string.IsNullOrWhiteSpace(responseMessage.Message))
                {
                    throw new HttpException(responseMessage.Message, response.StatusCode, response.ErrorMessage);
                }

                throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            // Reached only when the body is empty or whitespace; ErrorMessage keeps any
            // transport-level reason.
            throw new HttpException(AlertMessages.UnableToGetUser, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Registers a push device token and returns true on 200 or 204; every other outcome
        /// throws, so it never returns false.
        /// </summary>
        public async Task<bool> AddDeviceToken(string deviceToken)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            var actionName = $"api/v1/user/device";
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            // MachineIdentifier joins manufacturer and model with one space, e.g. manufacturer "M"
            // and model "X1" give "M X1"; NotificationsId is always sent as 2.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<User>(actionName, Method.POST, new { deviceToken, MachineIdentifier = (Android.OS.Build.Manufacturer + " " + Android.OS.Build.Model), NotificationsId = (int)2 });
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage responseMessage = null;
                try
                {
                    responseMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (responseMessage != null && !string.IsNullOrWhiteSpace(responseMessage.Message))
                {
                    throw new HttpException(responseMessage.Message, response.StatusCode, response.ErrorMessage);
                }

                throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            // With an empty body this method falls back to the connectivity-check message rather
            // than an operation-specific one.
            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }
    }
}
