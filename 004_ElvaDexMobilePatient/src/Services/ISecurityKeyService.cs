/*
 * Stores, reads and deletes string values keyed by setting; writes and reads are asynchronous,
 * while deletions are synchronous.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface ISecurityKeyService
    {
        Task SetAsync(SettingsEnum setting, string token);
        void Delete(SettingsEnum setting);
        Task<string> GetAsync(SettingsEnum setting);
        void DeleteAll();
    }
}
