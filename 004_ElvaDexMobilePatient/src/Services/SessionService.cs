/*
 * Turns a token response into the app's signed-in session. It builds a SessionManager, publishes
 * it on RaltaBex, and persists the tokens and credentials that App.PromptLoginMethod later reads
 * back. It then loads the current user, registers the push device token and connects SignalR, in
 * that order.
 */
using System;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Services
{
    public class SessionService : ISessionService
    {
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private IUserService _userService;

        public SessionService()
        {
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _userService = DependencyService.Get<IUserService>();
        }

        public async Task SetSessionAsync(AccessTokenResponse token, string username, string password, int userId)
        {
            // The access token doubles as SessionID.
            var session = new SessionManager
            {
                SessionID = token.AccessToken,
                UserName = username,
                UserId = userId,
                RefreshToken = token.RefreshToken,
                TokenType = token.TokenType,
                ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn),
            };

            RaltaBex.SessionManager = session;

            // Tokens are persisted only when StoreSession is on, while username, password and user
            // id below are always saved.
            if (RaltaBex.StoreSession)
            {
                // Written as a 14-digit yyyyMMddHHmmss string, which sorts in time order.
                _settingsService.SetString(SettingsEnum.TokenExpiry, session.ExpiresAt.ToString("yyyyMMddHHmmss"));
                await _securityService.SetAsync(SettingsEnum.AccessToken, session.SessionID);
                await _securityService.SetAsync(SettingsEnum.RefreshToken, session.RefreshToken);
                await _securityService.SetAsync(SettingsEnum.TokenType, session.TokenType);
            }

            await _securityService.SetAsync(SettingsEnum.Username, username);
            await _securityService.SetAsync(SettingsEnum.Password, password);
            _settingsService.SetInt(SettingsEnum.UserId, userId);

            // Runs after the session has been set on RaltaBex, so the call sees the new tokens.
            RaltaBex.CurrentUser = await _userService.Get();

            try
            {
                // Registration is skipped when no device token is known, and its failure is
                // ignored so SignalR still connects.
                if (!string.IsNullOrEmpty(RaltaBex.DeviceToken))
                    await _userService.AddDeviceToken(RaltaBex.DeviceToken);
            }
            catch (Exception ex)
            {
                // ignored
            }

            RaltaBex.ConnectToSignalR();
        }
    }
}
