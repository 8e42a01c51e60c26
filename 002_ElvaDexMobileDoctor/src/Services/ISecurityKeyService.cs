/*
 * Asynchronous get and set, plus synchronous delete and delete-all, for string values keyed by
 * SettingsEnum.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ISecurityKeyService
    {
        Task SetAsync(SettingsEnum setting, string token);
        void Delete(SettingsEnum setting);
        Task<string> GetAsync(SettingsEnum setting);
        void DeleteAll();
    }
}
