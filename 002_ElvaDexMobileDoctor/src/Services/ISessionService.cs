/*
 * Contract to store a session from a token, a username and a password; zedUsername is optional and
 * defaults to an empty string.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ISessionService
    {
        Task SetSessionAsync(AccessTokenResponse token, string username, string password, string zedUsername = "");
    }
}
