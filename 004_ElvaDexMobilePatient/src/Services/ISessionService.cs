/*
 * Records a session from an access token response, plus the username, password and user id.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models.BindingModels;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface ISessionService
    {
        Task SetSessionAsync(AccessTokenResponse token, string username, string password, int userId);
    }
}
