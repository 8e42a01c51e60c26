/*
 * Wraps the back end's OAuth endpoints for the Android app: password login, MFA verification,
 * registration and switching, token validation and refresh, logout, a profile check for a forced
 * password change, and the country list. Every method uses the one shared
 * ServiceConsumer.ApiService. Each calls Refresh on it and then replaces its Headers and
 * Parameters with new empty dictionaries right before its own request, so headers set for an
 * earlier call are not sent again. Calls that need a session add an Authorization header of the
 * form "{tokenType} {token}", taken either from arguments or from RaltaBex.SessionManager. Most
 * methods turn a failed status into an HttpException that carries the clearest message they can
 * find.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// Posts a password grant with the app's client id. A 200 or 204 body is read twice. It is
        /// first read as MfaResponse, and if its Details is set the call is an MFA challenge,
        /// returned as (responseData.Mfa, responseData, null). Otherwise the same body is read as
        /// AccessTokenResponse and returned as (false, null, token). So isSuccess here follows the
        /// Mfa flag of a challenge, not whether a token came back.
        /// </summary>
        public async Task<(bool isSuccess, MfaResponse mfaResponse, AccessTokenResponse token)> Authenticate(string username, string password)
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var response = await ServiceConsumer.ApiService.ExecuteAsync("api/v1/oauth/token", Method.POST, new
            {
                grant_type = "password",
                username,
                password,
                client_id = RaltaBex.ClientId
            });

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                var responseData = JsonConvert.DeserializeObject<MfaResponse>(response.Content);

                if (responseData != null && responseData.Details != null)
                {
                    return (responseData.Mfa, responseData, null);
                }
                else
                {
                    var responseDatas = JsonConvert.DeserializeObject<AccessTokenResponse>(response.Content);
                    return (false, null, responseDatas);
                }
            }
            else
            {
                // For any other status, the message is chosen in this order. A non-blank body
                // wins: its Message field is used when the body parses as ResponseMessage, and the
                // raw body text otherwise. With a blank body, a 401 or 403 gives the localized
                // invalid-credentials text, then the transport's ErrorMessage is used, then a
                // connectivity hint. For example, a 401 with an empty body throws
                // InvalidUsernamePassword, and a 500 with the plain-text body "Server busy" throws
                // "Server busy".
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage responseResult = null;

                    // A body that is not JSON makes this parse throw; the empty catch lets the
                    // code fall back to the raw body as the message.
                    try
                    {
                        responseResult = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch(Exception)
                    {

                    }

                    if (responseResult != null && !string.IsNullOrWhiteSpace(responseResult.Message))
                        throw new HttpException(responseResult.Message, response.StatusCode, response.ErrorMessage);
                    else
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new HttpException(AlertMessages.InvalidUsernamePassword, response.StatusCode, response.ErrorMessage);
                }
                else if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
                }
                else
                {
                    throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Exchanges the sid and the user's code for an access token. The MFA type is sent as a
        /// number, and the optional phone fields and code challenge are sent as given. A 200 or 204
        /// returns the data that ApiService deserialized. Errors follow the same order as in
        /// Authenticate, except that a 401 or 403 with a blank body reports UnableToLoginTryAgain.
        /// </summary>
        public async Task<AccessTokenResponse> VerifyMfa(string username, string sid, string code, bool register = false, string teleCode = "", string mobileNumber = "", string codeChallenge = "", MFATypeEnum? type = MFATypeEnum.SMS)
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // MFATypeEnum maps to the API's number: SMS sends 2, and any other value, null
            // included, sends 1.
            int typeApi = 1;

            if (type==MFATypeEnum.SMS)
            {
                typeApi = 2;
            }

            var request = new
            {
                username,
                client_id = RaltaBex.ClientId,
                sid,
                code,
                mobileNumber = mobileNumber,
                teleCode = teleCode,
                codeChallenge = codeChallenge,
                MFAType= typeApi
            };

            var response = await ServiceConsumer.ApiService.ExecuteAsync<AccessTokenResponse>("api/v1/oauth/verify", Method.POST, request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage responseResult = null;

                    try
                    {
                        responseResult = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception)
                    {

                    }

                    if (responseResult != null && !string.IsNullOrWhiteSpace(responseResult.Message))
                        throw new HttpException(responseResult.Message, response.StatusCode, response.ErrorMessage);
                    else
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new HttpException(AlertMessages.UnableToLoginTryAgain, response.StatusCode, response.ErrorMessage);
                }
                else if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
                }
                else
                {
                    throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Posts the username, phone number and code challenge for MFA registration; no client id
        /// is sent. Errors are handled differently from the login calls: with a blank body, every
        /// failure status, 401 included, reports the connectivity message, and the transport's
        /// ErrorMessage is only carried inside the exception.
        /// </summary>
        public async Task<MfaResponse> RegisterMFA(string username, string telephoneCode, string mobileNumber, string codeChallenge = "")
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var response = await ServiceConsumer.ApiService.ExecuteAsync<MfaResponse>("api/v1/oauth/register", Method.POST, new
            {
                username,
                telephoneCode,
                mobileNumber,
                codeChallenge
            });

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage responseResult = null;

                    try
                    {
                        responseResult = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch(Exception)
                    {

                    }

                    if (responseResult != null && !string.IsNullOrWhiteSpace(responseResult.Message))
                        throw new HttpException(responseResult.Message, response.StatusCode, response.ErrorMessage);
                    else
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                }
                else
                {
                    throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Moves the user from one MFA type to another. This body sends the client id under the key
        /// clientId, not client_id as the login calls do. Failures are handled the same way as in
        /// RegisterMFA.
        /// </summary>
        public async Task<MfaResponse> SwitchMFA(string sid, string username, string codeChallenge, MFATypeEnum fromOtpType, MFATypeEnum otpType)
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // The enum values go into the query by name, for example
            // "fromOtpType=SMS&otpType=TOTP", so renaming an enum member changes the request.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<MfaResponse>($"api/v1/oauth/switch-mfa?fromOtpType={fromOtpType}&otpType={otpType}", Method.POST, new
            {
                clientId = RaltaBex.ClientId,
                username,
                codeChallenge,
                sid
            });

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ResponseMessage responseResult = null;

                    try
                    {
                        responseResult = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                    }
                    catch (Exception)
                    {

                    }

                    if (responseResult != null && !string.IsNullOrWhiteSpace(responseResult.Message))
                        throw new HttpException(responseResult.Message, response.StatusCode, response.ErrorMessage);
                    else
                        throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
                }
                else
                {
                    throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Checks a token against the server, authorizing with the token and type passed in rather
        /// than the stored session. Only the username is escaped into the query, so "a b" goes out
        /// as "a%20b"; the token is appended as given. Any status other than 200 or 204 throws with
        /// the raw body, even when that body is empty.
        /// </summary>
        public async Task<ValidateTokenResponse> ValidateAccessToken(string token, string username, string tokenType)
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();


            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{tokenType} {token}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<ValidateTokenResponse>($"api/v1/oauth/validate-token?username=" + Uri.EscapeDataString(username) + "&token=" + token, Method.POST);

            if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return response.Data;
            }
            else
            {
                throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }
        }

        /// <summary>
        /// Reads the current user's profile with the stored session to learn whether a password
        /// change is due at next login. No status check is made, so a failed status throws nothing.
        /// A body that is not JSON, such as an HTML error page, makes DeserializeObject throw to
        /// the caller.
        /// </summary>
        public async Task<bool> CheckPasswordResetOnNextLogin()
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();


            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{RaltaBex.SessionManager.TokenType} {RaltaBex.SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync($"api/v1/users/me", Method.GET);


            // The body is parsed whatever the status code; an empty one, as a failed request gives,
            // reads as false.
            var responseResult = JsonConvert.DeserializeObject<PasswordResetReponse>(response.Content);

            return responseResult != null && responseResult.ChangePasswordOnNextLogin;
        }

        /// <summary>
        /// Ends the stored session on the server. The result is true only for 200 or 204 and false
        /// for any other status; a failed status never throws. This method does not change
        /// RaltaBex.SessionManager.
        /// </summary>
        public async Task<bool> LogOut()
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();


            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{RaltaBex.SessionManager.TokenType} {RaltaBex.SessionManager.SessionID}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync($"api/v1/oauth/logout", Method.GET);

            return response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Fetches the country list without an Authorization header, using the synchronous Execute,
        /// so the calling thread waits for the response. Only a 200 returns data; a 204 or any
        /// failure returns null instead of throwing.
        /// </summary>
        public List<Country> GetCountries()
        {
            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();


            var response = ServiceConsumer.ApiService.Execute<List<Country>>("api/v1/oauth/countries", Method.GET);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return response.Data;
            }

            return null;
        }

        /// <summary>
        /// Returns null at once, before touching the shared ApiService, when the token, its type or
        /// the refresh token is null or empty. Otherwise the current token authorizes the call, and
        /// the client id, refresh token and grant type go into the query string as they are. A 200
        /// returns the new token. Any other status also gives null, so a rejected refresh never
        /// throws.
        /// </summary>
        public async Task<AccessTokenResponse> RefreshToken(string token, String tokenType, String refreshToken)
        {
            if (String.IsNullOrEmpty(token) || String.IsNullOrEmpty(tokenType) || String.IsNullOrEmpty(refreshToken))
            {
                return null;
            }

            ServiceConsumer.ApiService.Refresh();

            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();

            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{tokenType} {token}");

            var response = await ServiceConsumer.ApiService.ExecuteAsync<AccessTokenResponse>($"api/v1/oauth/refresh?client_id=" + RaltaBex.ClientId + "&refresh_token=" + refreshToken + "&grant_type=refresh_token", Method.POST);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return response.Data;
            }

            return null;
        }
    }
}
