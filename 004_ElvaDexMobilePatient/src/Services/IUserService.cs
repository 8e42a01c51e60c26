/*
 * Fetches a user without arguments and registers a device token, returning a bool.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IUserService
    {

        Task<User> Get();

        Task<bool> AddDeviceToken(string deviceToken);
    }
}
