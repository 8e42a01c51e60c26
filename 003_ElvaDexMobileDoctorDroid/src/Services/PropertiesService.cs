/*
 * Fetches the study search field configuration from the back end with the stored session. It
 * returns the configuration on success and throws an HttpException otherwise.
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
    public class PropertiesService : IPropertiesService
    {
        public async Task<StudySearchFieldConfiguration> GetStudySearchFieldConfiguration()
        {
            // New Headers and Parameters keep earlier calls' headers off this request; unlike the
            // authentication calls, Refresh is not called first.
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{RaltaBex.SessionManager.TokenType} {RaltaBex.SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<StudySearchFieldConfiguration>($"api/v1/properties/StudySearchField", Method.GET);

            // A 204 also returns response.Data, which holds whatever ApiService produced from an
            // empty body. Any other status throws UnableToGetStudySearchFieldConfiguration,
            // keeping the status and the transport's ErrorMessage.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                throw new HttpException(AlertMessages.UnableToGetStudySearchFieldConfiguration, response.StatusCode, response.ErrorMessage);
            }
        }
    }
}
