/*
 * Sends an access-log entry to the back end with the stored session's Authorization header. It
 * returns true on success and throws an HttpException on any failed status.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class LogsService : ILogsService
    {
        public async Task<bool> LogAccess(LogsBindingModel model)
        {
            // Only Headers and Parameters are reset on the shared ApiService here; Refresh is not
            // called before this request.
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{RaltaBex.SessionManager.TokenType} {RaltaBex.SessionManager.SessionID}");

            // The response is typed as a list of studies, but only its status code decides the
            // result. A 200 or 204 returns true; anything else throws UnableToLoadContent with the
            // transport's ErrorMessage.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Study>>("api/v1/logs", Method.POST, model);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return true;
            }
            else
            {
                throw new HttpException(AlertMessages.UnableToLoadContent, response.StatusCode, response.ErrorMessage);
            }
        }
    }
}
