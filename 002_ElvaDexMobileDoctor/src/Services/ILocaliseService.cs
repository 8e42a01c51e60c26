/*
 * Contract to read the current culture and to set the locale from a CultureInfo.
 */
using System.Globalization;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ILocaliseService
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
