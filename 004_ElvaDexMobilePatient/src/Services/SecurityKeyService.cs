/*
 * Stores and reads strings in Xamarin.Essentials SecureStorage, keyed by the SettingsEnum member's
 * name. Get, Set and Delete swallow any storage error, so a failed read returns null and a failed
 * write or delete does nothing. DeleteAll lets exceptions through.
 */
using System;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Patient.Services
{
    public class SecurityKeyService : ISecurityKeyService
    {
        public void Delete(SettingsEnum setting)
        {
            try
            {
                SecureStorage.Remove(setting.ToString());
            }
            catch (Exception ex)
            {
            }
        }

        public async Task<string> GetAsync(SettingsEnum setting)
        {
            try
            {
                // SecureStorage also returns null for a missing key, so callers see the same null
                // for "never stored" and "read failed".
                return await SecureStorage.GetAsync(setting.ToString());
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        public async Task SetAsync(SettingsEnum setting, string token)
        {
            try
            {
                await SecureStorage.SetAsync(setting.ToString(), token);
            }
            catch (Exception ex)
            {
            }
        }

        public void DeleteAll()
        {
            SecureStorage.RemoveAll();
        }
    }
}
