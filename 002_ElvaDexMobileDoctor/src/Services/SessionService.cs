/*
 * Records a new sign-in. SetSessionAsync puts the tokens in RaltaBex.SessionManager, optionally
 * persists them, and saves the credentials to secure storage. It then reconnects SignalR and loads
 * server-dependent user data.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
	public class SessionService : ISessionService
	{
		ISettingsService _settingsService;
		ISecurityKeyService _securityService;
        IUserService _userService;
        IPropertiesService _propertiesService;

		public SessionService()
		{
			_settingsService = DependencyService.Get<ISettingsService>();
			_securityService = DependencyService.Get<ISecurityKeyService>();
			_userService = DependencyService.Get<IUserService>();
            _propertiesService = DependencyService.Get<IPropertiesService>();
        }

		public async Task SetSessionAsync(AccessTokenResponse token, string username, string password, string zedUsername = "")
		{
			var session = new SessionManager()
			{
				SessionID = token.AccessToken,
				UserName = username,
				RefreshToken = token.RefreshToken,
				TokenType = token.TokenType,
				ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn)
			};
			RaltaBex.SessionManager = session;

            if (RaltaBex.StoreSession)
            {
                _settingsService.SetString(SettingsEnum.TokenExpiry, session.ExpiresAt.ToString("yyyyMMddHHmmss"));
                await _securityService.SetAsync(SettingsEnum.AccessToken, session.SessionID);
                await _securityService.SetAsync(SettingsEnum.RefreshToken, session.RefreshToken);
                await _securityService.SetAsync(SettingsEnum.TokenType, session.TokenType);
            }
            // The match is made on a lowercase copy, but the name is stored as typed, so
            // "user@ZED" matches and is saved unchanged. The default empty zedUsername falls back
            // to username. The password is stored whether or not StoreSession is set.
            if (zedUsername.ToLower().EndsWith("@zed", StringComparison.Ordinal) || zedUsername.ToLower().EndsWith("@zedmfa", StringComparison.Ordinal))
            {
				await _securityService.SetAsync(SettingsEnum.Username, zedUsername);
			}
			else
			{
				await _securityService.SetAsync(SettingsEnum.Username, username);
			}
			await _securityService.SetAsync(SettingsEnum.Password, password);

            RaltaBex.ConnectToSignalR();

            // Compared as versions, so 3.10 counts as newer than 3.3.
            if (System.Version.Parse(RaltaBex.ElvaDexSupportedVersion) >= System.Version.Parse("3.3"))
            {
                RaltaBex.UserFeatures = await _userService.GetFeatures();
            }

            if (RaltaBex.StudySearchAllowed)
            {
                RaltaBex.StudySearchFieldConfiguration = await _propertiesService.GetStudySearchFieldConfiguration();
            }
        }
	}
}
