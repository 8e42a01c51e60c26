/*
 * Calls user endpoints for the signed-in user through the shared ServiceConsumer.ApiService. Each
 * method first replaces its headers and parameters and then adds the session Authorization header.
 * ChangePassword reports its outcome in a PasswordResetReponse instead of throwing, and on a 400
 * it attaches the server's password requirements. GetFeatures and UpdateAgreementAcceptanceAsync
 * throw HttpException on any status they do not accept.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using static ElvaDex.Mobile.Doctor.Cores.RaltaBex;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    
    public class UserService:IUserService
    {
        public async Task<PasswordResetReponse> ChangePassword(string password, string newPassword, string reNewPassword)
		{
            PasswordResetReponse changePasswordReponse = new PasswordResetReponse();
            ServiceConsumer.ApiService.Headers = new System.Collections.Generic.Dictionary<string, string>();
			ServiceConsumer.ApiService.Parameters = new System.Collections.Generic.Dictionary<string, object>();

			ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

			try
            {

				// The anonymous object becomes the request body, and its property names are the
				// field names the endpoint receives.
				var result = await ServiceConsumer.ApiService.ExecuteAsync<UserFeatures>($"api/v1/users/change-password", Method.POST, new
				{
					OldPassword = password,
					NewPassword = newPassword,
					ReenterNewPassword = reNewPassword,
				});

				// 200 or 204 both count as a successful change.
				if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
                {
                    changePasswordReponse.ChangePasswordResult = true;
                    return changePasswordReponse;
                }
                else
                if (result.StatusCode == HttpStatusCode.BadRequest && result.Content !=null)
                {
                    PasswordRequirement passwordRequirement = JsonConvert.DeserializeObject<PasswordRequirement>(result.Content);
                    
                    changePasswordReponse.PasswordRequirement = passwordRequirement;

                    changePasswordReponse.ChangePasswordResult = false;
                    return changePasswordReponse;

                }

                // This throw is caught just below, so callers see only a false result without
                // requirements.
                throw new HttpException(AlertMessages.UnableToGetUser,result.StatusCode, result.ErrorMessage);
            }
            catch (Exception ex)
            {
                
                // Any failure, including network or parse errors, is written to the console and
                // reported as false.
                Console.WriteLine(ex.Message);
                changePasswordReponse.ChangePasswordResult = false;
                return changePasswordReponse;

            }

        }


        public async Task<UserFeatures> GetFeatures()
        {
            ServiceConsumer.ApiService.Headers = new System.Collections.Generic.Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new System.Collections.Generic.Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization",$"{SessionManager.TokenType} {SessionManager.SessionID}");

            var result = await ServiceConsumer.ApiService.ExecuteAsync<UserFeatures>("api/v1/users/features", Method.GET);
            if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
            {
                return result.Data;
            }

            throw new HttpException(AlertMessages.UnableToGetUser, result.StatusCode, result.ErrorMessage);
        }

        public async Task UpdateAgreementAcceptanceAsync()
        {
            ServiceConsumer.ApiService.Headers = new System.Collections.Generic.Dictionary<string, string>();
            ServiceConsumer.ApiService.Parameters = new System.Collections.Generic.Dictionary<string, object>();

            ServiceConsumer.ApiService.Headers.Add("Authorization", $"{SessionManager.TokenType} {SessionManager.SessionID}");

            var result = await ServiceConsumer.ApiService.ExecuteAsync("api/v1/users/accept/agreement", Method.POST);
            // Only 200 counts as success here, while the other methods also accept 204.
            if (result.StatusCode == HttpStatusCode.OK)
            {
                return;
            }
            throw new HttpException("Unale to validate agreement acceptance",result.StatusCode, result.ErrorMessage);
        }
    }
}
