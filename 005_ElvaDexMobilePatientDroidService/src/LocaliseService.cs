/*
 * Reads the Android default locale as a .NET CultureInfo, and applies a chosen culture to the
 * current thread for formatting and resource lookup.
 */
using System;
using System.Globalization;
using System.Threading;
using Java.Util;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class LocaliseService : ILocaliseService
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            Locale androidLocale = Locale.Default;
            var language = androidLocale.ToString().Replace("_", "-"); // format: "{language}-{country}" 

            CultureInfo ci = null;
            try
            {
                // For example, en_US becomes en-US; a tag that .NET does not recognise falls back
                // to neutral English.
                ci = new CultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                ci = new CultureInfo("en");
            }

            return ci;
        }

        public void SetLocale(CultureInfo ci)
        {
            // Only the calling thread changes; other threads keep their culture.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
