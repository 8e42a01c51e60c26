/*
 * Reads and writes Xamarin.Essentials Preferences, keyed by the SettingsEnum member's name. Every
 * getter returns a default when the key is missing, and all errors are swallowed.
 */
using System;
using ElvaDex.Mobile.Patient.Models;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Patient.Services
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

        public int? GetInt(SettingsEnum setting)
        {
            try
            {
                // An unset key gives 0; null comes only from the catch path, so null means
                // Preferences failed rather than "not set".
                return Preferences.Get(setting.ToString(), 0);
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        public bool GetBool(SettingsEnum setting)
        {
            try
            {
                // An unset key reads as false, which is what makes App treat a fresh install as a
                // first launch.
                return Preferences.Get(setting.ToString(), false);
            }
            catch (Exception ex)
            {
            }

            return false;
        }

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
