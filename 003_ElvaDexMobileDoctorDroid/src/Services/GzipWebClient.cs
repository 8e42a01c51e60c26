using System;
using System.Net;

#if PATIENT
namespace ElvaDex.Mobile.Patient.Droid.Services
#else
namespace ElvaDex.Mobile.Doctor.Droid.Services
#endif
{
    /// <summary>
    /// A WebClient that asks for a gzip or deflate answer and unpacks it, used to fetch reports.
    /// </summary>
    public class GzipWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }
}
