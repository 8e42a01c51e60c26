/*
 * Loads environment settings with a synchronous call to api/v1/environment and a 10000 timeout,
 * turning each failure into an HttpException with the most specific message it has.
 */
using System.Net;
using RestSharp;
using ServiceConsumer;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class EnvironmentService : IEnvironmentService
    {
        public EnvironmentValues Get()
        {
            // This runs in place of the header and parameter reset that the other services do.
            ApiService.Refresh();

            var response = ApiService.Execute<EnvironmentValues>("api/v1/environment", Method.GET, 10000);
          
            if (response.StatusCode == HttpStatusCode.OK
                || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            // RestSharp reports status 0 when no HTTP response arrived, so that case gets the same
            // settings message as 404.
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == 0)
            {
                throw new HttpException(AlertMessages.UnableToGetEnvSettings, response.StatusCode, response.ErrorMessage);
            }

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
            }

            // This is reached only for other failures that have no error text.
            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }
    }
}
