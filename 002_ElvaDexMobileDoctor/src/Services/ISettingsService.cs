/*
 * Typed reads and writes of settings keyed by SettingsEnum. GetInt returns a nullable int, so
 * callers can get null, while GetBool always yields a plain bool.
 */
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ISettingsService
    {
        string GetString(SettingsEnum setting);
        int? GetInt(SettingsEnum setting);
        bool GetBool(SettingsEnum setting);
        void SetString(SettingsEnum setting, string value);
        void SetInt(SettingsEnum setting, int value);
        void SetBool(SettingsEnum setting, bool value);

    }
}
