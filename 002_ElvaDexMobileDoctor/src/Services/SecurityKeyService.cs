/*
 * Wraps SecureStorage, using SettingsEnum names as keys. If the platform store throws, a read
 * returns null and a write or single delete does nothing, while DeleteAll lets the exception reach
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public class SecurityKeyService : ISecurityKeyService
    {
        public void Delete(SettingsEnum setting)
        {
            try
            {
                SecureStorage.Remove(setting.ToString());
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// SecureStorage also returns null for a key that was never set, so callers cannot tell an
        /// absent key from a failure.
        /// </summary>
        public async Task<string> GetAsync(SettingsEnum setting)
        {
            try
            {
                return await SecureStorage.GetAsync(setting.ToString());
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public async Task SetAsync(SettingsEnum setting, string token)
        {
            try
            {
                await SecureStorage.SetAsync(setting.ToString(), token);
            }
            catch (Exception ex) { }
        }

        public void DeleteAll()
        {
            SecureStorage.RemoveAll();
        }
    }
}
