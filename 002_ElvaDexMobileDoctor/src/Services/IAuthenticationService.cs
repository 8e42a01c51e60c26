/*
 * Contract for the sign-in flow and token handling. Authenticate returns a tuple of a success
 * flag, an MFA response and a token. RegisterMFA, SwitchMFA and VerifyMfa handle the second
 * factor, and VerifyMfa and RefreshToken both produce an AccessTokenResponse. The remaining
 * members validate a token, check whether a password reset is required at the next login, log out,
 * and return the country list synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IAuthenticationService
    {
        Task<(bool isSuccess, MfaResponse mfaResponse, AccessTokenResponse token)> Authenticate(string username, string password);

        /// <summary>
        /// The optional arguments default to empty strings, register defaults to false and type
        /// defaults to SMS, so a minimal call needs only the username, sid and code.
        /// </summary>
        Task<AccessTokenResponse> VerifyMfa(string username, string sid, string code,
            bool register = false, string teleCode = "", string mobileNumber = "", string codeChallenge = "", MFATypeEnum? type = MFATypeEnum.SMS);

        Task<MfaResponse> RegisterMFA(string username, string telephoneCode, string mobileNumber, string codeChallenge = "");

        Task<MfaResponse> SwitchMFA(string sid, string username, string codeChallenge, MFATypeEnum fromOtpType, MFATypeEnum otpType);

        Task<ValidateTokenResponse> ValidateAccessToken(string token, string username, string tokenType);

        Task<bool> CheckPasswordResetOnNextLogin();

        Task<bool> LogOut();

        List<Country> GetCountries();
        
        Task<AccessTokenResponse> RefreshToken(string token, string tokenType, string refreshToken);
    }
}
