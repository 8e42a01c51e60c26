/*
 * Platform services: user agent, client id and version strings, sharing a message with an image
 * and optional data, photo access request and settings, base URL, and closing the app.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ISystemService
    {
        string UserAgent();
        string ClientId();
        string Version();
        Task Share(string message, ImageSource image, string data = null);
        Task<bool> RequestPhotoAccess();
        void OpenPhotoAccessSetting();
        string GetBaseUrl();
        void CloseApplication();
    }
}
