/*
 * Loads study reports and their attachments, either as the signed-in user with an Authorization
 * header from SessionManager, or through share-code URLs that send no such header. GetReport
 * downloads text with a GzipWebClient and wraps it in HTML. On any failure it shows an alert and
 * returns a fallback page. GetReportPDF and GetAttachments use the shared
 * ServiceConsumer.ApiService, clearing its headers and parameters before adding their own.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using RestSharp;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    using static ElvaDex.Mobile.Doctor.Cores.RaltaBex;

    public class ReportService:IReportService
    {
        public async Task<string> GetReport(Guid studyGuid, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            try
            {
                using (var c = new GzipWebClient())
                {
                    c.Headers.Add("Accept", "application/json");
                    c.Headers.Add("Content-Type", "application/json");
                    var url = string.Empty;

                    // A null, empty or whitespace share code selects the authenticated route.
                    if (string.IsNullOrWhiteSpace(shareCode))
                    {
                        c.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
                        // The URL here is absolute, built from ElvaDexServer.Url, because this
                        // request bypasses ApiService.
                        url = $"{ElvaDexServer.Url}/api/v1/reports/{studyGuid}";
                    }
                    else
                    {
                        url = $"{ElvaDexServer.Url}/api/v1/reports/shareCode/{shareCode}/{studyGuid}";
                    }

                    var result = await c.DownloadStringTaskAsync(new Uri(url));
				
                    // An empty body yields an empty string, not a wrapped HTML page.
                    if(result.Length <1) 
                        return string.Empty;
					
                    // These replacements turn the server's escape sequences into markup. For
                    // example, "A \H\B\N\ \T\ C" becomes "A <b>B</b> & C".
                    result = result.Replace("\\T\\", "&");
                    result = result.Replace("\\H\\", "<b>");
                    result = result.Replace("\\N\\", "</b>");
					
                    // Wraps the report in a page with a light grey background and Arial text.
                    return $"<HTML><BODY BGCOLOR='#F6F6F6'><font face='arial'>{result}</font></BODY></HTML>";
                    
                }
            }
            catch (Exception e)
            {
                // The loading indicator is hidden before the alert, and the fallback page is
                // returned only after the user dismisses the alert.
                UserDialogs.Instance.Loading().Hide();
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetReport,AlertTitles.Error, ButtonTexts.Ok);
                var htmlReport = "<HTML><BODY BGCOLOR='#F6F6F6'><font face='arial'>Unable to retrieve report. Please try again.</font></BODY></HTML>";
                return htmlReport;
            }
        }

        public async Task<string> GetReportPDF(Guid reportGuid, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();
            // Accept asks for the PDF form of the report, while the path's /pdf suffix selects
            // that endpoint.
            ServiceConsumer.ApiService.Headers.Add("Accept", "application/pdf");
            ServiceConsumer.ApiService.Headers.Add("Content-Type", "application/json");

            var url = string.Empty;

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
                url = $"/api/v1/reports/{reportGuid}/pdf";
            }
            else
            {
                url = $"/api/v1/reports/shareCode/{shareCode}/{reportGuid}/pdf";
            }

            var result = await ServiceConsumer.ApiService.ExecuteAsync<HttpResponseMessage>(url, Method.GET);

            if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
            {
                var bytes = result.RawBytes;
                var SAVED_PDF_FOLDER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Saved as attachment.PDF in the personal folder, overwriting the previous file.
                // Non-success statuses return an empty string instead of throwing.
                string filepath = System.IO.Path.Combine(SAVED_PDF_FOLDER_PATH, "attachment.PDF");
                System.IO.File.WriteAllBytes(filepath, bytes);
                var path = filepath;
                return path;
            }

            return string.Empty;
        }

        public async Task<List<Attachment>> GetAttachments(Guid reportGuid,string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var url = $"api/v1/reports/{reportGuid}/attachments";

            // Without a share code the Authorization header is added and the base path is kept.
            // With one, the path is switched to the share-code route.
            if (string.IsNullOrWhiteSpace(shareCode))
                ServiceConsumer.ApiService.Headers.Add("Authorization",$"{SessionManager.TokenType} {SessionManager.SessionID}");

            else
                url = string.Format($"api/v1/reports/shareCode/{shareCode}/{reportGuid}/attachments");

            var result = await ServiceConsumer.ApiService.ExecuteAsync<List<Attachment>>(url, Method.GET);

            if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
            {
                return result.Data;
            }

            // Error text is picked in order: a Message field parsed from the body, then the raw
            // body, then a generic message when the body is blank.
            if (!string.IsNullOrWhiteSpace(result.Content))
            {
                ResponseMessage body = null;

                try
                {
                    // A body that is not a ResponseMessage leaves body null, so the raw content is
                    // thrown instead.
                    body = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseMessage>(result.Content);
                }
                catch (Exception e)
                {
                    // ignored
                }
                

                if (body != null)
				{
					if (!string.IsNullOrWhiteSpace(body.Message))
					{
						throw new HttpException(body.Message, result.StatusCode, result.ErrorMessage);
					}
				}

				throw new HttpException(result.Content, result.StatusCode, result.ErrorMessage);
            }

            throw new HttpException(AlertMessages.UnableToLoadContent, result.StatusCode, result.ErrorMessage);
           
        }
    }
}
