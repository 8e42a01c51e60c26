/*
 * Keeps a fixed list of supported languages and the name of the current culture, and switches
 * every resource class to a chosen culture. SetLanguage replaces any unknown name with the first
 * list entry, then applies one CultureInfo to all resource classes and stores the matching
 * Language in RaltaBex.Language. GetCurrentLanguage returns null until SetLanguage has run.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Cores
{
    public static class LanguageManger
    {
        /// <summary>
        /// The order matters, because GetDefaultLanguage returns index 0, which is English (AU).
        /// </summary>
        private static List<Language> AvailableLanguages = new List<Language>()
        {
            new Language
            {
                Name = "English (AU)",
                Description = "English (Australia)",
                CultureName = "en-AU"
            },
            new Language
            {
                Name = "Tiếng Việt",
                Description = "Vietnamese",
                CultureName = "vi-VN"
            }
        };

        private static string _currentCultureName;

        public static bool IsLanguageAvailable(string cultureName)
        {
            // The match is exact and case-sensitive, so "en-au" is not found. A null argument
            // never matches either.
            return AvailableLanguages.FirstOrDefault(a => a.CultureName.Equals(cultureName)) != null;
        }
        public static Language GetLanguage(string cultureName)
        {
            return AvailableLanguages.FirstOrDefault(a => a.CultureName.Equals(cultureName));
        }

        public static Language GetDefaultLanguage()
        {
            return AvailableLanguages[0];
        }
        public static Language GetCurrentLanguage()
        {
            return AvailableLanguages.FirstOrDefault(a => a.CultureName.Equals(_currentCultureName));
        }
        public static List<Language> GetAvailableLanguages()
        {
            // Returns the list itself rather than a copy, so a caller that changes it changes the
            // languages every method here sees.
            return AvailableLanguages;
        }

        public static void SetLanguage(string cultureName)
        {
            // For example, "fr-FR" is not in the list and becomes "en-AU". This also guarantees
            // that the GetLanguage call at the end returns a non-null Language.
            if (!IsLanguageAvailable(cultureName)) cultureName = GetDefaultLanguage().CultureName;
            _currentCultureName = cultureName;
            var ci = new CultureInfo(cultureName);

            Resx.ButtonTexts.Culture = ci;
            Resx.LabelMessages.Culture = ci;
            Resx.AlertMessages.Culture = ci;
            Resx.AlertTitles.Culture = ci;
            Resx.AboutPageResources.Culture = ci;
            Resx.AttachmentPageResources.Culture = ci;
            Resx.ImagePageResources.Culture = ci;
            Resx.LoginPageResources.Culture = ci;
            Resx.MainPageResources.Culture = ci;
            Resx.PinPageResources.Culture = ci;
            Resx.QuickShareGeneratedPageResources.Culture = ci;
            Resx.ReportPageResources.Culture = ci;
            Resx.SearchFilterPageResources.Culture = ci;
            Resx.SearchPageResources.Culture = ci;
            Resx.SettingsPageResources.Culture = ci;
            Resx.StudyPageResources.Culture = ci;
            Resx.WebPagesResources.Culture = ci;
            Resx.BookmarkPageResources.Culture = ci;
            Resx.BookmarkAddPageResources.Culture = ci;
            RaltaBex.Language = LanguageManger.GetLanguage(cultureName);
        }
    }
}
