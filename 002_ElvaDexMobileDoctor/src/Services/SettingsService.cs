/*
 * Stores simple values in Preferences under their SettingsEnum names, and turns any exception into
 * a default result or a no-op.
 */
using System;
using Xamarin.Essentials;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public class SettingsService : ISettingsService
    {
        public string GetString(SettingsEnum setting)
        {
            try
            {
                return Preferences.Get(setting.ToString(), string.Empty);
            }
            catch (Exception ex)
            {
            }
            return string.Empty;

        }

        /// <summary>
        /// An unset key reads as 0; null is returned only when Preferences throws.
        /// </summary>
        public int? GetInt(SettingsEnum setting)
        {
            try
            {
                return Preferences.Get(setting.ToString(), 0);
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// False means never set, set to false, or a read failure; App's first-launch check treats
        /// all three cases the same.
        /// </summary>
        public bool GetBool(SettingsEnum setting)
        {
            try
            {
                return Preferences.Get(setting.ToString(), false);
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// A failed save leaves the earlier value or the default in place and reports no error to
        /// the caller.
        /// </summary>
        public void SetString(SettingsEnum setting, string value)
        {
            try
            {
                Preferences.Set(setting.ToString(), value);
            }
            catch (Exception ex)
            {
            }
        }

        public void SetInt(SettingsEnum setting, int value)
        {
            try
            {
                Preferences.Set(setting.ToString(), value);
            }
            catch (Exception ex)
            {
            }
        }
        public void SetBool(SettingsEnum setting, bool value)
        {
            try
            {
                Preferences.Set(setting.ToString(), value);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
