/*
 * Wraps the server's study endpoints: searching and reading studies, listing their series and
 * images, pulling a study, and creating or opening share links. Every method resets the shared
 * ServiceConsumer.ApiService Headers and Parameters and awaits a single request. Before that
 * request it adds either the session Authorization header or, on share-code routes, the dob header
 * when ElvaDexServer.StudyShareDobVerificationEnabled is set. Replies with OK or NoContent are
 * returned as typed data. Anything else becomes an HttpException whose text comes from the body's
 * ResponseMessage, the raw body, or a per-method localized message.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    using static ElvaDex.Mobile.Doctor.Cores.RaltaBex;

    public class StudiesService : IStudiesService
    {
        /// <summary>
        /// Lists the image instances of one series. With a session, both study and series UIDs are
        /// sent; with a share code, only the share code and series are sent, so studyInstanceUid
        /// goes unused on that route.
        /// </summary>
        public async Task<List<Sop>> GetImagesList(string studyInstanceUid, string seriesInstanceUid, string shareCode)
        {
            // Replacing both dictionaries before each call stops headers from a previous request
            // on the shared client, such as a token or dob value, from carrying into this one.
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            string url = string.Empty;
            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
                url = $"api/v1/images/list?study={studyInstanceUid}&series={seriesInstanceUid}";
            }
            else
            {
                // Here the dob header is added only on the share-code route and only when the
                // server setting enables verification; both branches build the same URL.
                if (ElvaDexServer.StudyShareDobVerificationEnabled)
                {
                    ServiceConsumer.ApiService.Headers.Add("dob", $"{RaltaBex.DateOfBirthShareValidation}");
                    url = $"api/v1/images/list/shareCode?shareCode={shareCode}&series={seriesInstanceUid}";
                }
                else
                {
                    url = $"api/v1/images/list/shareCode?shareCode={shareCode}&series={seriesInstanceUid}";
                }
            }

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Sop>>(url, Method.GET);

            // NoContent also counts as success, returning Data even though such a reply carries no
            // body.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // Error text falls back in three steps: the Message of a parsed ResponseMessage,
                // then the raw body, then UnableToGetImagesList when the body is empty or
                // whitespace.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        // Parse failures are swallowed so that a non-JSON error body still
                        // surfaces through the raw-body branch.
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToGetImagesList, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Lists the series of a study, addressed by studyGuid when there is no share code; with a
        /// share code, studyGuid is not sent and no token is added.
        /// </summary>
        public async Task<List<Series>> GetSeriesList(Guid studyGuid, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            string url = string.Empty;

            // Unlike GetImagesList, the dob header is added before the route is chosen, so
            // whenever verification is enabled it accompanies session requests as well.
            if (ElvaDexServer.StudyShareDobVerificationEnabled)
            {
                ServiceConsumer.ApiService.Headers.Add("dob", $"{RaltaBex.DateOfBirthShareValidation}");
            }

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
                url = $"api/v1/series/{studyGuid}";
            }
            else
            {
                url = $"api/v1/series/sharecode/{shareCode}";
            }

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Series>>(url, Method.GET);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // Same fallback chain as the other methods, ending in UnableToGetStudyInformation
                // for an empty body.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToGetStudyInformation, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Loads one study by its GUID; this call always uses the session token and has no
        /// share-code route.
        /// </summary>
        public async Task<Study> Get(Guid studyGuid)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>($"api/v1/studies/{studyGuid}", Method.GET);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // An empty or whitespace body ends in UnableToGetStudy; otherwise the parsed
                // Message or the raw body becomes the exception text.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToGetStudy, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Runs a study search as a POST; only the twelve listed model fields are sent, including
        /// Page, and the reply is read as a StudyPaging.
        /// </summary>
        public async Task<StudyPaging> GetStudies(StudySearchBindingModel model)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

            // The anonymous object copies the named model properties under their own names, so a
            // field added to StudySearchBindingModel is not sent until it is listed here too.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<StudyPaging>("api/v1/studies/advanced", Method.POST, new
            {
                model.PatientName,
                model.PatientId,
                model.AccessionNumber,
                model.StudyDateFrom,
                model.StudyDateTo,
                model.Modality,
                model.Unviewed,
                model.StudyInstanceUid,
                model.ReferringPhysiciansId,
                model.StudyDescription,
                model.ReferringPhysician,
                model.Page
            });

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // Same three-step error text, with UnableToGetStudiesList as the empty-body
                // fallback.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToGetStudiesList, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Asks the server to pull the study. The reply is typed as a list of studies but never
        /// read; success yields true and every failure throws, so false is never returned.
        /// </summary>
        public async Task<bool> PullStudy(Guid studyGuid)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Study>>("api/v1/studies/pull", Method.POST, new
            {
                StudyGuid = studyGuid
            });

            // Any OK or NoContent reply counts as a completed pull, whatever its body holds.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return true;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToPullStudy, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Opens a study from a share code alone, with no Authorization header; the dob header is
        /// the only header added, and only when verification is enabled.
        /// </summary>
        public async Task<Study> GetFromShareCode(string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            if (ElvaDexServer.StudyShareDobVerificationEnabled)
            {
                ServiceConsumer.ApiService.Headers.Add("dob", $"{RaltaBex.DateOfBirthShareValidation}");
            }
            
            // The share code is placed into the query string exactly as given.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<Study>($"api/v1/studies/shareCode?shareCode={shareCode}", Method.GET);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToGetStudy, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Creates an external share link for a study using the session token. A null
        /// expirationDate is still sent as ExpiresDate, and includeReport is sent as IncludeReport.
        /// </summary>
        public async Task<ShareStudyExternalLink> ShareStudy(Guid studyGuid, DateTime? expirationDate, bool includeReport)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<ShareStudyExternalLink>("api/v1/studies/share/external", Method.POST, new
            {
                StudyGuid = studyGuid,
                ExpiresDate = expirationDate,
                IncludeReport = includeReport
            });

            // On success the returned ShareStudyExternalLink comes straight from Data; a NoContent
            // reply has no body to fill it.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // Failures follow the same fallback chain, with UnableToPullStudy as the message
                // when the body is empty.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;

                    try
                    {
                        msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception) { }

                    if (msg != null && !string.IsNullOrWhiteSpace(msg.Message))
                    {
                        throw new HttpException(msg.Message, response.StatusCode, response.ErrorMessage);
                    }
                    else
                    {
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                    }
                }
                else
                {
                    throw new HttpException(AlertMessages.UnableToPullStudy, response.StatusCode, response.ErrorMessage);
                }
            }
        }
    }
}
