/*
 * Fetches attachment data for a study through the shared ServiceConsumer.ApiService client, either
 * under the signed-in session or under a share code. Both methods first replace the client's
 * Headers and Parameters, then build the URL, and only the session route adds an Authorization
 * header. GetAttachments turns any reply other than OK or NoContent into an HttpException.
 * GetAttachment instead reports failure by returning an empty string, and on success returns
 * either a saved PDF path or a base64 data URI.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using static ElvaDex.Mobile.Doctor.Cores.RaltaBex;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using System.Net.Http;
using System.IO;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class AttachmentService : IAttachmentService
    {
        /// <summary>
        /// Lists attachments for the study id, or for the share code when one is given; in that
        /// case the id is not used and no token is sent.
        /// </summary>
        public async Task<List<Models.Attachment>> GetAttachments(Guid id, string shareCode)
        {
            // Headers and Parameters live on a client shared by every service call, so they are
            // replaced here to keep headers from an earlier request out of this one.
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            string url = string.Format("api/v1/attachments/{0}/list", id);

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
            }
            else
            {
                url = string.Format("api/v1/attachments/" + shareCode + "/list");
            }

            var response = await ServiceConsumer.ApiService.ExecuteAsync<List<Attachment>>(url, Method.GET);

            // NoContent counts as success too, so Data is returned even though such a reply has no
            // body to fill it.
            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                // Error text is chosen in order: the Message of a parsed ResponseMessage, then the
                // raw body, then the localized fallback when the body is empty or whitespace.
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage msg = null;
                    // A body that does not parse as ResponseMessage is ignored here and falls
                    // through to the raw-body exception.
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
                    throw new HttpException(AlertMessages.UnableToLoadContent, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Returns one attachment as a string whose meaning depends on its media type: a local file
        /// path for PDFs, a data URI otherwise, and empty on failure.
        /// </summary>
        public async Task<string> GetAttachment(Guid studyGuid, int id, string shareCode)
        {
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            string url = string.Format("api/v1/attachments/{0}/{1}/stream", studyGuid, id);

            if (string.IsNullOrWhiteSpace(shareCode))
            {
                ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");
            }
            else
            {
                url = string.Format(string.Format("api/v1/attachments/{0}/{1}/stream", shareCode, id));
            }

            // Only ContentType and RawBytes of the reply are read below; the typed Data is unused.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<HttpRequestMessage>(url, Method.GET);
            
            // The slash check guarantees that the split below yields a second element.
            if ((response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent) && response.ContentType?.Contains("/") == true)
            {
                // For "application/pdf" the split gives ["application", "pdf"]; a type with
                // parameters such as "application/pdf; charset=x" yields "pdf; charset=x" and so
                // takes the data URI branch.
                var _contentType = response.ContentType.Split('/');
                if (_contentType[1].ToLower().Equals("pdf"))
                {
                    var byteArray = response.RawBytes;
                    var path = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                    // The name is fixed, so each PDF download overwrites the previous
                    // attachment.pdf in the documents folder.
                    var filename = Path.Combine(path, "attachment." + _contentType[1]);

                    File.WriteAllBytes(filename, byteArray);

                    return filename;
                }
                else
                {
                    // For example, an image/jpeg reply becomes "data:image/jpeg;base64," followed
                    // by the encoded bytes.
                    var base64 = "data:" + response.ContentType + ";base64," + Convert.ToBase64String(response.RawBytes);
                    return base64;
                }
            }
            else
            {
                // Failures and replies without a usable content type return an empty string
                // instead of throwing, so callers must check for it.
                return string.Empty;
            }
        }
    }
}
