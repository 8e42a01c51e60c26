/*
 * Reads and writes string, integer and boolean settings keyed by enum; the integer getter returns
 * a nullable int, while the setters take plain values.
 */
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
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
