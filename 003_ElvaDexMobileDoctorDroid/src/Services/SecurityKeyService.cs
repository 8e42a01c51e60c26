/*
 * Saves, reads and deletes per-setting secrets through a KeyStoreHelper created on each call from
 * the app context. All three methods build the same alias (package name without dots, a hyphen,
 * then the enum member name), and it must stay identical across them to reach one entry.
 */
using System;
using Android.Runtime;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Droid.Security;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class SecurityKeyService : ISecurityKeyService
    {
        public void Set(SettingsEnum setting, string token)
        {
            KeyStoreHelper helper = new KeyStoreHelper(Platform.AppContext);
            // Package a.b.c with member Token gives the alias abc-Token.
            helper.Save(token, RaltaBex.PackageName.Replace(".", string.Empty) + "-" + setting.ToString());
        }

        public void Delete(SettingsEnum setting)
        {
            try
            {
                // Any exception from creating the helper or deleting the entry is caught and
                // ignored, so the call always returns normally.
                KeyStoreHelper helper = new KeyStoreHelper(Platform.AppContext);
                helper.Delete(RaltaBex.PackageName.Replace(".", string.Empty) + "-" + setting.ToString());
            }
            catch (Exception ex)
            {
            }
        }

        public string Get(SettingsEnum setting)
        {
            KeyStoreHelper helper = new KeyStoreHelper(Platform.AppContext);
            return helper.GetSecret(RaltaBex.PackageName.Replace(".", string.Empty) + "-" + setting.ToString());
        }

    }
}
