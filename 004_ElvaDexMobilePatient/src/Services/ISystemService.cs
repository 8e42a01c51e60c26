/*
 * Device services: user agent, client id, version, scale, sharing text with an image, requesting
 * photo access and opening its settings, and closing the app.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface ISystemService
    {
        string UserAgent();
        string ClientId();
        string Version();
        float Scale();
        Task Share(string message, ImageSource image);
        Task<bool> RequestPhotoAccess();
        void OpenPhotoAccessSetting();
        void CloseApplication();  
    }
}
