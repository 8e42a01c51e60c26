/*
 * Reads and writes app settings in Android shared preferences: one private file named after the
 * package name with its dots removed, keyed by each setting's enum name. Each call reopens that
 * file. Every read and write catches any exception, so getters fall back to empty, null or false
 * instead of throwing.
 */
using Java.Lang;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Services;
using Exception = System.Exception;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    using Android.Content;

    using Xamarin.Essentials;

    /// <seealso cref="ElvaDex.Mobile.Patient.Services.ISettingsService" />
    public class SettingsService : ISettingsService
    {
        public string GetString(SettingsEnum setting)
        {
            // For example, a package name "a.b.c" gives the file "abc"; every method here builds
            // the same name so all settings share one file.
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                return prefs.GetString(setting.ToString(), string.Empty);
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns 0 when the key is absent and null only when reading fails, such as when the key
        /// holds a value of another type.
        /// </summary>
        public int? GetInt(SettingsEnum setting)
        {
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                return prefs.GetInt(setting.ToString(), 0);
            }
            catch (Exception)
            {
            }

            return null;
        }

        public bool GetBool(SettingsEnum setting)
        {
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                // An unset key reads as false, so callers cannot tell it apart from a stored
                // false.
                return prefs.GetBoolean(setting.ToString(), false);
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <param name="value">
        /// The value.
        /// </param>
        public void SetString(SettingsEnum setting, string value)
        {
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {

                var editor = prefs.Edit();
                editor.PutString(setting.ToString(), value);
                // Apply updates the in-memory preferences at once and writes to disk in the
                // background, so a following Get sees the value before it is persisted.
                editor.Apply();
            }
            catch (Exception)
            {
            }
        }

        /// <param name="value">
        /// The value.
        /// </param>
        public void SetInt(SettingsEnum setting, int value)
        {
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {

                var editor = prefs.Edit();
                editor.PutInt(setting.ToString(), value);
                editor.Apply();
            }
            catch (Exception)
            {
            }
        }

        /// <param name="value">
        /// The value.
        /// </param>
        public void SetBool(SettingsEnum setting, bool value)
        {
            var prefs = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                var editor = prefs.Edit();
                editor.PutBoolean(setting.ToString(), value);
                editor.Apply();
            }
            catch (Exception)
            {
            }
        }
    }
}
