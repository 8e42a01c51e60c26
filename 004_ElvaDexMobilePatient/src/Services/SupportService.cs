/*
 * Opens a URL in the system-preferred browser, ignoring null or empty URLs and any launch failure.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Patient.Services
{
    public class SupportService : ISupportService
    {
        public async Task OpenBrowserAsync(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                await Browser.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
