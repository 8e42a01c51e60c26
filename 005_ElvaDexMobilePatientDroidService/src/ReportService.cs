/*
 * Downloads a report as text and wraps it in an HTML page, and lists a report's attachments.
 * GetReport does not use ApiService; it builds an absolute URL from ElvaDexServer and downloads
 * through a GzipWebClient. GetAttachments uses ApiService with relative paths. Both follow the
 * same rule: without a share code they send the session and client id headers, and with one the
 * share code goes into the path. GetAttachments takes its error text from the server's Message,
 * then the raw body, then a fixed message.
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

    public class ReportService : IReportService
    {
        public async Task<string> GetReport(Guid reportGuid, string shareCode)
        {
            // These resets clear only ApiService state; the web client below carries its own
            // headers.
            ApiService.Headers = new Dictionary<string, string>();
            ApiService.Parameters = new Dictionary<string, object>();

            using (var wc = new GzipWebClient())
            {
                wc.Headers.Add("Accept", "application/json");
                wc.Headers.Add("Content-Type", "application/json");

                string url = string.Empty;


                if (string.IsNullOrWhiteSpace(shareCode))
                {
                    wc.Headers.Add("Authorization", SessionManager.SessionID);
                    wc.Headers.Add("ClientId", RaltaBex.ClientId);

                    url = $"{RaltaBex.ElvaDexServer}/api/v1/reports/{reportGuid}";
                }
                else
                {
                    // Share links use a separate route with a literal shareCode segment, for
                    // example .../reports/shareCode/abc.
                    url = $"{RaltaBex.ElvaDexServer}/api/v1/reports/shareCode/{shareCode}";
                }

                try
                {
                    var data = await wc.DownloadStringTaskAsync(new Uri(url));

                    // An empty body returns an empty string, while a failure returns null, so the
                    // two outcomes differ.
                    if (data.Length < 1)
                    {
                        return string.Empty;
                    }

                    // Marker sequences in the text become HTML: \T\ becomes &, \H\ opens bold and
                    // \N\ closes it, so \H\Result\N\ gives <b>Result</b>.
                    data = data.Replace("\\T\\", "&");
                    data = data.Replace("\\H\\", "<b>");
                    data = data.Replace("\\N\\", "</b>");

                    // The converted text goes into the body unchanged, with a fixed background
                    // color and the Arial font.
                    data = $"<HTML><BODY BGCOLOR=\'#F6F6F6\'><font face=\'arial\'>{data}</font></BODY></HTML>";

                    return data;
                }
                catch (Exception ex)
                {
                }

                // Any exception from the download or the replacements lands here and yields null.
                return null;
            }
        }
        public async Task<List<Models.Attachment>> GetAttachments(Guid reportGuid, string shareCode)
        {
            ApiService.Headers = new Dictionary<string, string>();
            ApiService.Parameters = new Dictionary<string, object>();
            string url = $"api/v1/attachments/report/{reportGuid}/attachments";

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ApiService.Headers.Add("Authorization", SessionManager.SessionID);
                ApiService.Headers.Add("ClientId", RaltaBex.ClientId);
            }
            else
            {
                url = $"api/v1/attachments/report/" + shareCode + "/attachments";
            }

            var response = await ApiService.ExecuteAsync<List<Models.Attachment>>(url, Method.GET);

            if (response.StatusCode == HttpStatusCode.OK
                || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            // A failure with a body is parsed as a ResponseMessage; if parsing fails or Message is
            // blank, the raw body becomes the exception text.
            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage responseMessage = null;
                try
                {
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

            // The generic load message is used only when the body is empty.
            throw new HttpException(AlertMessages.UnableToLoadContent, response.StatusCode, response.ErrorMessage);
        }
    }
}
