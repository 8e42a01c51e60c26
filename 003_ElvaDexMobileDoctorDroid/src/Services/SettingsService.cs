/*
 * Reads and writes typed app settings in one private Android SharedPreferences file, named after
 * the package name with dots removed and keyed by the enum member name. Every method opens the
 * file afresh. Getters return a fallback when the key is absent or the read throws. Setters commit
 * their change with Apply.
 */
using System;
using Android.Content;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Droid.Services;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class SettingsService : ISettingsService
    {

        public string GetString(SettingsEnum setting)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                // An absent key and a failed read both give string.Empty, so callers cannot tell
                // them apart.
                return pref.GetString(setting.ToString(), string.Empty);
            }
            catch (Exception ex)
            {

            }
            return string.Empty;
        }

        public int? GetInt(SettingsEnum setting)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                // A missing key yields 0, not null. Null comes back only when the read throws, for
                // example when the key holds a non-int value.
                return pref.GetInt(setting.ToString(), 0);
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        public bool GetBool(SettingsEnum setting)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                // An absent key and a failed read both give false.
                return pref.GetBoolean(setting.ToString(), false);
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        public void SetString(SettingsEnum setting, string value)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                var editor = pref.Edit();
                editor.PutString(setting.ToString(), value);
                // Apply updates the in-memory preferences at once and writes to disk in the
                // background, so a following Get in this process sees the new value.
                editor.Apply();
            }
            catch (Exception ex)
            {

            }
        }

        public void SetInt(SettingsEnum setting, int value)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                var editor = pref.Edit();
                // A key written here should be read with GetInt. Reading it with GetString or
                // GetBool throws inside that getter, which then returns its fallback.
                editor.PutInt(setting.ToString(), value);
                editor.Apply();
            }
            catch (Exception ex)
            {

            }
        }

        public void SetBool(SettingsEnum setting, bool value)
        {
            var pref = Platform.AppContext.GetSharedPreferences(RaltaBex.PackageName.Replace(".", string.Empty), FileCreationMode.Private);
            try
            {
                var editor = pref.Edit();
                editor.PutBoolean(setting.ToString(), value);
                editor.Apply();
            }
            catch (Exception ex)
            {

            }
        }
    }
}
