/*
 * Fetches a study's attachment list and single attachment contents from the attachments API
 * through ApiService. Both methods reset ApiService's headers and parameters first. Without a
 * share code they send the session and client id headers; with one, the share code replaces the id
 * in the path and no auth headers are sent. The list call throws HttpException on any status other
 * than 200 or 204. The single-item call saves a PDF as a file and returns its path, and returns
 * any other type as a data URI.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ServiceConsumer;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    using static ElvaDex.Mobile.Patient.Cores.RaltaBex;

    public class AttachmentService : IAttachmentService
    {
        public async Task<List<Models.Attachment>> GetAttachments(Guid id, string shareCode)
        {
            // Replacing both collections keeps headers and parameters from an earlier request from
            // being sent again.
            ApiService.Headers = new Dictionary<string, string>();
            ApiService.Parameters = new Dictionary<string, object>();
            var url = $"api/v1/attachments/{id}/list";

            // A null, empty or whitespace share code selects the signed-in route, where the id
            // stays in the path.
            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ApiService.Headers.Add("Authorization", SessionManager.SessionID);
                ApiService.Headers.Add("ClientId", RaltaBex.ClientId);
            }
            else
            {
                // For example, share code abc gives api/v1/attachments/abc/list.
                url = $"api/v1/attachments/" + shareCode + "/list";
            }


            var response = await ApiService.ExecuteAsync<List<Models.Attachment>>(url, Method.GET);

            if (response.StatusCode == HttpStatusCode.OK
                || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            throw new HttpException(AlertMessages.UnableToLoadContent, response.StatusCode, response.ErrorMessage);
        }

        public async Task<string> GetAttachment(Guid studyGuid, int id, string shareCode)
        {
            ApiService.Headers = new Dictionary<string, string>();
            ApiService.Parameters = new Dictionary<string, object>();
            var url = $"api/v1/attachments/{studyGuid}/{id}/stream";

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ApiService.Headers.Add("Authorization", SessionManager.SessionID);
                ApiService.Headers.Add("ClientId", RaltaBex.ClientId);
            }
            else
            {
                url = $"api/v1/attachments/{shareCode}/{id}/stream";
            }
          
            // The type argument is never read; only RawBytes and ContentType of the response are
            // used.
            var aResponse = await ApiService.ExecuteAsync<HttpRequestMessage>(url, Method.GET);

            // The slash check guarantees that index 1 exists after the split below.
            if ((aResponse.StatusCode == HttpStatusCode.OK
                || aResponse.StatusCode == HttpStatusCode.NoContent) && aResponse.ContentType?.Contains("/") == true)
            {
                // The part after the slash picks the handling, e.g. "application/pdf" gives "pdf".
                var arrContentType = aResponse.ContentType.Split('/');
                
                string retImage;

                // The subtype is compared in lower case, so application/PDF also takes the file
                // branch.
                if (arrContentType[1].ToLower().Equals("pdf"))
                {
                    var rawBytes = aResponse.RawBytes;

                    string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // Every PDF is written to the same attachment.pdf in the personal folder, so
                    // each download replaces the last one.
                    string fileName = System.IO.Path.Combine(localFolder, "attachment." + arrContentType[1]);
                    System.IO.File.WriteAllBytes(fileName, rawBytes);

                    retImage = fileName;
                }
                else
                {
                    // For example, image/png with bytes 01 02 gives data:image/png;base64,AQI=.
                    retImage = "data:" + aResponse.ContentType + ";base64," + Convert.ToBase64String(aResponse.RawBytes);
                }


                return retImage;
            }

            // A failed download, or an answer without a content type such as a 204, gives an empty
            // string instead of an exception, unlike GetAttachments.
            return string.Empty;
        }
    }
}
