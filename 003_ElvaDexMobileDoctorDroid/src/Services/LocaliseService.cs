/*
 * Bridges Android's default Locale to .NET: GetCurrentCultureInfo converts it to a CultureInfo,
 * and SetLocale applies a culture to the calling thread only.
 */
using System;
using System.Globalization;
using Java.Util;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class LocaliseService : ILocaliseService
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            var androidLocale = Locale.Default;

            CultureInfo netLanguage = null;

            try
            {
                // replaces underscores with hyphens
                netLanguage = new CultureInfo(androidLocale.ToString().Replace("_", "-"));
            }
            catch (CultureNotFoundException)
            {
                // "en_US", for example, becomes "en-US" and parses directly. A tag that .NET does
                // not recognize falls back to plain English.
                netLanguage = new CultureInfo("en");
            }

            return netLanguage;
        }

        public void SetLocale(CultureInfo ci)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;

            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

    }
}
