/*
 * Wraps the server's study, series and image endpoints for the Android app, turning each HTTP call
 * into either a typed result or an HttpException. Every method first resets the shared
 * ServiceConsumer.ApiService headers and parameters. It adds the session and client headers when
 * the call is made as a signed-in user, builds a relative path, and awaits a GET or POST. A 200 or
 * 204 status counts as success, and any other status becomes an exception through the same
 * three-step fallback in each method. Methods given a share code skip the session headers and use
 * a share-code route instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Services;
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class StudiesService : IStudiesService
    {
        /// <summary>
        /// Fetches one study by id while signed in; the Guid goes into the path in its default
        /// hyphenated text form, e.g. "api/v1/studies/" followed by the 36-character id.
        /// </summary>
        public async Task<Study> GetStudy(Guid id)
        {
            // ApiService is shared by every service, so both dictionaries are replaced before
            // anything is added; reusing the previous call's dictionary would keep its entries,
            // and Dictionary.Add would throw on a second "Authorization" key.
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            // The stored session id is sent as the whole Authorization value; no scheme prefix is
            // added here.
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            var actionName = $"api/v1/studies/{id}";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>(actionName, Method.GET);
            // 204 is accepted as success too, so whatever Data holds for an empty body is returned
            // and callers should not assume a non-null result.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            // First step of the error path: only a non-blank body is inspected, and an empty or
            // whitespace body falls through to the localized fallback message at the end.
            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage responseMessage = null;
                // The error body may not be JSON of the ResponseMessage shape, for example HTML or
                // plain text, so a parse failure is swallowed and handled like a missing message.
                try
                {
                    responseMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                // Second step: the server's own Message text is preferred, and a parsed object
                // whose Message is blank is ignored. Example: a 404 with body {"Message":"Study
                // not found"} throws "Study not found".
                if (responseMessage != null && !string.IsNullOrWhiteSpace(responseMessage.Message))
                {
                    throw new HttpException(responseMessage.Message, response.StatusCode, response.ErrorMessage);
                }

                // Third step: the whole body becomes the exception text, so a plain-text error
                // body is shown exactly as received.
                throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            // Reached only when the body is empty or whitespace; ErrorMessage is passed along so
            // any transport-level reason is kept next to the status code.
            throw new HttpException(Resx.AlertMessages.UnableToGetStudy, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Lists the signed-in user's studies; the payload is deserialized as a list of Site
        /// objects, so callers receive Site items from this route.
        /// </summary>
        public async Task<List<Site>> GetStudies()
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            var actionName = $"api/v1/studies/list";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Site>>(actionName, Method.GET);
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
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

            // The fallback text here is the list-specific message, not the single-study one.
            throw new HttpException(Resx.AlertMessages.UnableToGetStudiesList, response.StatusCode, response.ErrorMessage);
        }

        public async Task<List<Sop>> GetImagesList(string studyInstanceUid, string seriesInstanceUid, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            var actionName = string.Empty;

            // A null, empty or whitespace share code counts as absent, so "  " takes the signed-in
            // route.
            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
                ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
                actionName = $"api/v1/images/list?study={studyInstanceUid}&series={seriesInstanceUid}";
            }
            else
            {
                actionName = $"api/v1/images/list/shareCode?shareCode={shareCode}&series={seriesInstanceUid}";
            }

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Sop>>(actionName, Method.GET);
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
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

            throw new HttpException(Resx.AlertMessages.UnableToGetImagesList, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Lists the series of a study. The study Guid is used only on the signed-in route; a
        /// share-code call ignores it and requests e.g. "api/v1/series/sharecode/AB12" without
        /// session headers.
        /// </summary>
        public async Task<List<Series>> GetSeriesList(Guid studyGuid, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            var actionName = string.Empty;

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
                ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
                actionName = $"api/v1/series/list/{studyGuid}";
            }
            else
            {
                actionName = $"api/v1/series/sharecode/{shareCode}";
            }

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Series>>(actionName, Method.GET);
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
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

            // An empty error body here yields the general study-information message.
            throw new HttpException(Resx.AlertMessages.UnableToGetStudyInformation, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Resolves a share code to its study with no Authorization or ClientId header, so it can
        /// run before sign-in; the code is placed directly into the last path segment.
        /// </summary>
        public async Task<Study> GetFromShareCode(string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            var actionName = $"api/v1/studies/shareCode/{shareCode}";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>(actionName, Method.GET);
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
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

            throw new HttpException(Resx.AlertMessages.UnableToGetStudy, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Posts the verification request as the body. The Study payload of the response is not
        /// read: the method returns true on 200 or 204 and throws otherwise, so it never returns
        /// false.
        /// </summary>
        public async Task<bool> VerifyStudy(StudyVerifyRequest request)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            var actionName = $"api/v1/studies/verify";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>(actionName, Method.POST, request);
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

            throw new HttpException(Resx.AlertMessages.UnableToVerifyStudy, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Asks the server to pull a study by posting the Guid itself as the body. It returns true
        /// on success or throws like the other calls.
        /// </summary>
        public async Task<bool> PullStudy(Guid studyGuid)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            ServiceConsumer.ApiService.Headers.Add("Authorization", Cores.RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", Cores.RaltaBex.ClientId);
            // This header is added after the reset at the top, so it applies to this request only
            // and does not carry over to later calls.
            ServiceConsumer.ApiService.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            var actionName = $"api/v1/studies/pull";
            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>(actionName, Method.POST, studyGuid);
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

            throw new HttpException(Resx.AlertMessages.UnableToPullStudy, response.StatusCode, response.ErrorMessage);
        }
    }
}
