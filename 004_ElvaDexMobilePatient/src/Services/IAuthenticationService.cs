/*
 * Declares the contract for signing in and keeping a session. It covers password authentication,
 * multi-factor registration, switching and verification, token validation, refresh and sign-in by
 * token, logout, and a synchronous country list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IAuthenticationService
    {
        Task<AuthenticationResponse> Authenticate(string username, string password);
        /// <summary>
        /// Everything after the password is optional: the strings default to empty and the factor
        /// type defaults to SMS, so an SMS check needs only four arguments.
        /// </summary>
        Task<AccessTokenResponse> VerifyMfa(int userId, string sid, string code, string password, string teleCode = "", string mobileNumber = "", string codeChallenge = "", string userName = "", MFATypeEnum? type = MFATypeEnum.SMS);
        Task<MfaResponse> RegisterMFA(int userId, string username = "", string telephoneCode = "", string mobileNumber = "", string codeChallenge = "");
        Task<MfaResponse> SwitchMFA(int userId, string sid, string username, string codeChallenge, MFATypeEnum fromOtpType, MFATypeEnum otpType);
        Task<ValidateTokenResponse> ValidateAccessToken(string token, int? userId, string tokenType);
        Task<AccessTokenResponse> AuthenticateWithToken(string token);
        Task<bool> LogOut();
        List<Country> GetCountries();
        Task<AccessTokenResponse> RefreshToken(string token, string tokenType, string refreshToken);
    }
}
