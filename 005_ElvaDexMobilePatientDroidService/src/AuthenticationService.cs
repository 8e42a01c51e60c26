/*
 * Implements the app's authentication calls against a REST API: password login with optional MFA,
 * MFA verification, registration and switching, token validation, token login, refresh, logout and
 * the country list. Every method that sends a request first calls Refresh on the one shared
 * ServiceConsumer.ApiService and replaces its Headers and Parameters with empty dictionaries. It
 * then adds only the headers that request needs, so headers and parameters set by an earlier call
 * are dropped. Most methods return the deserialized body on 200 or 204 and otherwise throw
 * HttpException, usually preferring the server's JSON Message, then the raw body, then a
 * status-specific or generic localized alert. LogOut, GetCountries and RefreshToken report failure
 * through false or null instead.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// Posts a password grant with the app's client id. The server answers either with an MFA
        /// challenge or with a token, and the returned AuthenticationResponse carries whichever
        /// came back, with Mfa telling the caller which one it holds.
        /// </summary>
        public async Task<AuthenticationResponse> Authenticate(string username, string password)
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // Only this request passes RaltaBex.Timeout; the other calls in this file pass no
            // timeout argument.
            var response = await ServiceConsumer.ApiService.ExecuteAsync("api/v1/auth/token", Method.POST, new
            {
                grant_type = "password",
                username = username,
                password = password,
                client_id = RaltaBex.ClientId
            }, RaltaBex.Timeout);
            // NoContent is treated as success; an empty body gives no MfaResponse and no token.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                // The same success body is read twice. First it is read as MfaResponse, and only a
                // non-null Details makes it an MFA challenge; otherwise it is re-read as an
                // AccessTokenResponse, so a body without Details falls through to the token
                // branch.
                var mfa = JsonConvert.DeserializeObject<MfaResponse>(response.Content);

                if (mfa != null && mfa.Details != null)
                {
                    // Mfa is copied from the server's own flag, so it can be false even though the
                    // challenge object is returned.
                    return new AuthenticationResponse()
                    {
                        MfaResponse = mfa,
                        Mfa = mfa.Mfa
                    };
                }
                else
                {
                    var token = JsonConvert.DeserializeObject<AccessTokenResponse>(response.Content);
                    // Mfa is forced to false here and MfaResponse stays unset, so callers can tell
                    // this result from a challenge.
                    return new AuthenticationResponse()
                    {
                        Mfa = false,
                        AccessTokenResponse = token
                    };
                }
            }

            // Error bodies are checked before status codes. A 401 whose body is
            // {"Message":"Account locked"} therefore throws with Account locked rather than with
            // InvalidUsernamePassword.
            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;

                // A body that is not JSON, such as an HTML error page, makes DeserializeObject
                // throw. The exception is swallowed so that the raw text becomes the message
                // below.
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            // Reached only when the body is empty: a 401 or 403 is then shown as a wrong username
            // or password.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new HttpException(AlertMessages.InvalidUsernamePassword, response.StatusCode, response.ErrorMessage);
            }

            // RestSharp fills ErrorMessage when the request itself failed, for example on a
            // timeout or a name-resolution error, so that text is used when no status rule
            // matched.
            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
            }

            // Last resort for any other status with an empty body and no transport error, such as
            // a bare 500.
            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Type defaults to SMS; any value other than SMS, including null, is sent as request
        /// type 1, and SMS is sent as 2.
        /// </summary>
        public async Task<AccessTokenResponse> VerifyMfa(int userId, string sid, string code, string password, string teleCode = "", string mobileNumber = "", string codeChallenge = "", string userName = "", MFATypeEnum? type = MFATypeEnum.SMS)
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var requestType = 1;

            if(type == MFATypeEnum.SMS)
            {
                requestType = 2;
            }

            // Sends the challenge Sid, the user's code and the password together, plus contact
            // fields that default to empty strings. Type carries the 1 or 2 chosen above.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<AccessTokenResponse>("api/v1/auth/verify", Method.POST, new
            {
                UserId = userId,
                ClientId = RaltaBex.ClientId,
                Sid = sid,
                Code = code,
                UserName = userName,
                MobileNumber = mobileNumber,
                TeleCode = teleCode,
                Password = password,
                CodeChallenge = codeChallenge,
                Type = requestType
            });

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                // For a 204, Data is whatever RestSharp produced from an empty body, so callers
                // may receive null.
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }
            else if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == 0)
            {
                // Checked only once the body is empty: a 404, or status 0, which RestSharp reports
                // when no response arrived, shows the timeout warning.
                throw new HttpException(AlertMessages.TimeoutWarning, response.StatusCode, response.ErrorMessage);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                // Unlike Authenticate, a rejected verification shows UnableToLoginTryAgain rather
                // than the wrong-password alert.
                throw new HttpException(AlertMessages.UnableToLoginTryAgain, response.StatusCode, response.ErrorMessage);
            }

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
            }

            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Sends the user's MFA contact details and returns the server's MfaResponse. Failures get
        /// no status-specific alerts, only the server text or the generic connectivity message.
        /// </summary>
        public async Task<MfaResponse> RegisterMFA(int userId, string username = "", string telephoneCode = "", string mobileNumber = "", string codeChallenge = "")
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            IRestResponse<MfaResponse> response = null;

            response = await ServiceConsumer.ApiService.ExecuteAsync<MfaResponse>("api/v1/auth/register", Method.POST, new
            {
                UserId = userId,
                UserName = username,
                TeleCode = telephoneCode,
                MobileNumber = mobileNumber,
                CodeChallenge = codeChallenge
            });

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }

        public async Task<MfaResponse> SwitchMFA(int userId, string sid, string username, string codeChallenge, MFATypeEnum fromOtpType, MFATypeEnum otpType)
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // Both MFA types go in the query string as enum names, for example fromOtpType=SMS.
            // The body identifies the user and the current challenge by Sid.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<MfaResponse>($"api/v1/auth/switch-mfa?fromOtpType={fromOtpType}&otpType={otpType}", Method.POST, new
             { UserId = userId, ClientId = RaltaBex.ClientId, UserName = username, CodeChallenge = codeChallenge, Sid = sid });

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;
                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }

        public async Task<ValidateTokenResponse> ValidateAccessToken(string token, int? userId, string tokenType)
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // The header is scheme plus token: tokenType Bearer and token abc give Bearer abc. The
            // token is also repeated in the query string below.
            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{tokenType} {token}");

            // A null userId is interpolated as nothing, leaving userId= empty in the URL.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<ValidateTokenResponse>($"api/v1/auth/validate-token?userId={userId}&token={token}", Method.POST);

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            // Any other status throws with the raw body, which may be empty, without the message
            // parsing or alerts the other methods use.
            throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
        }

        public async Task<AccessTokenResponse> AuthenticateWithToken(string token)
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            // Here the token goes into Authorization exactly as given, with no scheme prefix, and
            // ClientId travels as a header rather than in a body.
            ServiceConsumer.ApiService.Headers.Add("Authorization", token);
            ServiceConsumer.ApiService.Headers.Add("ClientId", RaltaBex.ClientId);

            var response = await ServiceConsumer.ApiService.ExecuteAsync<AccessTokenResponse>("api/v1/auth/authenticate", Method.POST);

            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
            {
                return response.Data;
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                ResponseMessage remoteMessage = null;

                try
                {
                    remoteMessage = JsonConvert.DeserializeObject<ResponseMessage>(response.Content);
                }
                catch (Exception) { }

                if (remoteMessage != null && !string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    throw new HttpException(remoteMessage.Message, response.StatusCode, response.ErrorMessage);
                }
                else
                    throw new HttpException(response.Content, response.StatusCode, response.ErrorMessage);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new HttpException(AlertMessages.InvalidUsernamePassword, response.StatusCode, response.ErrorMessage);
            }

            // Status 0 with an empty body means no response was received. It gets the connectivity
            // alert before any RestSharp ErrorMessage is considered.
            if (response.StatusCode == 0)
            {
                throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
            }

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                throw new HttpException(response.ErrorMessage, response.StatusCode, response.ErrorMessage);
            }

            throw new HttpException(AlertMessages.HttpExceptionCheckConnectivity, response.StatusCode, response.ErrorMessage);
        }

        /// <summary>
        /// Ends the server session named by SessionManager.SessionID. Failure is returned as false
        /// rather than thrown, and this method does not change SessionManager itself.
        /// </summary>
        public async Task<bool> LogOut()
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", RaltaBex.SessionManager.SessionID);
            ServiceConsumer.ApiService.Headers.Add("ClientId", RaltaBex.ClientId);

            var response = await ServiceConsumer.ApiService.ExecuteAsync("api/v1/auth/logout", Method.GET);

            return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent;
        }

        /// <summary>
        /// This is a blocking call, unlike the others. Only a 200 returns the list; any other
        /// status, including 204, yields null instead of an exception.
        /// </summary>
        public List<Country> GetCountries()
        {
            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            var apiResponse = ServiceConsumer.ApiService.Execute<List<Country>>("api/v1/auth/countries", Method.GET);
            if (apiResponse.StatusCode == HttpStatusCode.OK)
            {
                return apiResponse.Data;
            }
            return null;
        }

        public async Task<AccessTokenResponse> RefreshToken(string token, string tokenType, string refreshToken)
        {
            // Returns null without contacting the server if any of the three values is null or
            // empty.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(tokenType) || string.IsNullOrEmpty(refreshToken))
            {
                return null;
            }

            ServiceConsumer.ApiService.Refresh();
            ServiceConsumer.ApiService.Headers = new Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", token);

            // The client id and refresh token go in the query string with the refresh_token grant,
            // while the current token is sent unchanged as Authorization.
            var response = await ServiceConsumer.ApiService.ExecuteAsync<AccessTokenResponse>($"api/v1/auth/refresh?client_id={RaltaBex.ClientId}&refresh_token={refreshToken}&grant_type=refresh_token", Method.POST);

            // Only a 200 counts; a 204 or any failure gives null, so callers must treat null as a
            // failed refresh.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response.Data;
            }

            return null;
        }
    }
}
