/*
 * Reads the current culture and sets a new locale.
 */
using System.Globalization;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface ILocaliseService
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
