/*
 * Keeps a fixed list of supported languages and switches the app's UI culture. SetLanguage falls
 * back to the first list entry for an unknown culture name and records the chosen name. It then
 * points every resource class listed in it at one CultureInfo before storing the Language on
 * RaltaBex. Lookups compare culture names with exact, case-sensitive string equality.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;

namespace ElvaDex.Mobile.Patient.Cores
{
    public static class LanguageManger
    {
        /// <summary>
        /// Entry order matters: index 0 is what GetDefaultLanguage returns and what SetLanguage
        /// falls back to.
        /// </summary>
        private static List<Language> AvailableLanguages = new List<Language> {
            new Language
            {
                Name = "English (AU)",
                Description = "English (Australia)",
                CultureName = "en-AU",
            },
              new Language
            {
                Name = "Tiếng Việt",
                CultureName = "vi-VN",
                  Description = "Vietnamese",
            }
        };

        /// <summary>
        /// Null until SetLanguage runs, so GetCurrentLanguage returns null until then, because no
        /// entry's CultureName equals null.
        /// </summary>
        private static string _currentCultureName;

        public static bool IsLanguageAvailable(string cultureName)
        {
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

        /// <summary>
        /// Returns the stored list, not a copy, so changes made by a caller change the languages
        /// every other method sees.
        /// </summary>
        public static List<Language> GetAvailableLanguages()
        {
            return AvailableLanguages;
        }

        public static void SetLanguage(string cultureName)
        {
            // Case matters here: "en-au" and "fr-FR" are both not found and become "en-AU", so the
            // CultureInfo below is always built from a listed name.
            if(!IsLanguageAvailable(cultureName))
            {
                cultureName = GetDefaultLanguage().CultureName;
            }

            _currentCultureName = cultureName;
            CultureInfo culture = new CultureInfo(cultureName);
            ButtonTexts.Culture = culture;
            LabelMessages.Culture = culture;
            AlertMessages.Culture = culture;
            AlertTitles.Culture = culture;
            AboutPageResources.Culture = culture;
            AttachmentsPageResources.Culture = culture;
            ImagePageResources.Culture = culture;
            ImageEditPageResources.Culture = culture;
            LanguagePageResources.Culture = culture;
            LoginPageResources.Culture = culture;
            MainPageResources.Culture = culture;
            PinPageModalResources.Culture = culture;
            QuickShareAccessVerifyPageResources.Culture = culture;
            QuickShareGeneratedInfoPageResources.Culture = culture;
            QuickShareGeneratedPageResources.Culture = culture;
            QuickSharePageResources.Culture = culture;
            ReportPageResources.Culture = culture;
            SearchPageResources.Culture = culture;
            SettingsPageResources.Culture = culture;
            StudyPageResources.Culture = culture;
            StudyVerifyPageResources.Culture = culture;
            WebPageResources.Culture = culture;
            RaltaBex.Language = GetLanguage(cultureName);
        }
    }
}
