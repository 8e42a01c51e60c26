/*
 * Starts the app with the login page, or an ADFS web page, as the navigation root, and decides
 * when a returning user must unlock again. The PromptLoginOnResume flag links the lifecycle
 * methods. The constructor sets it, LoadShareCode and LoadBookmark clear it, and OnSleep sets it
 * again when the user leaves a page outside the login flow. OnStart and OnResume read it to run
 * PromptLoginMethod, which unlocks by pin, or by fingerprint followed by a token refresh or a full
 * sign-in.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Interfaces;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Pages;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using FreshMvvm;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Acr.UserDialogs;
using Plugin.LatestVersionStore;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
namespace ElvaDex.Mobile.Doctor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Built even when ADFS replaces the root, because share codes, bookmarks and the older
        /// fingerprint sign-in all go through this instance.
        /// </summary>
        LoginPage _loginPage;
        ISettingsService _settingsService;
        ISecurityKeyService _securityService;
        IAuthenticationService _authenticationService;
        ISessionService _sessionService;

        public App()
        {
            InitializeComponent();

            // This is the default server; LoadShareCode may replace it, and PromptLoginMethod
            // reads its Version to choose the sign-in route.
            RaltaBex.ElvaDexServer = new ElvaDexServer()
            {
                Name = RaltaBex.ApplicationName,
                Url = RaltaBex.ElvaDexServerUrl
            };
            LanguageManger.SetLanguage(RaltaBex.Language.CultureName);

            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _sessionService = DependencyService.Get<ISessionService>();

            _loginPage = new LoginPage();
            MainPage = new NavigationPage(_loginPage)
            {
                BarBackgroundColor = RaltaBex.NavigationBarColor,
                BarTextColor = RaltaBex.NavigationBarTextColor
            };
            // In ADFS mode the login page is built but not shown as root, and OnSleep and OnResume
            // return early, so they raise no unlock prompt.
            if (RaltaBex.AdfsLogin)
            {
                MainPage = new NavigationPage(new WebPage(WebPageType.ADFS))
                {
                    BarBackgroundColor = RaltaBex.NavigationBarColor,
                    BarTextColor = RaltaBex.NavigationBarTextColor
                };
            }
            // Set here so that OnStart prompts for unlock, unless LoadShareCode or LoadBookmark
            // clears it first.
            RaltaBex.PromptLoginOnResume = true;
            // GetBool returns false both when the flag was never written and when Preferences
            // fails, so either case removes every secure-storage entry. LoadShareCode resets this
            // flag on a server switch, so the next launch wipes storage too.
            if (!_settingsService.GetBool(SettingsEnum.HasLaunchedBefore))
            {
                _securityService.DeleteAll();
            }
        }

        /// <summary>
        /// In the generic app the user first confirms a server on a bookmark page. The share code
        /// then reaches the login page whether or not a server was returned.
        /// </summary>
        public void LoadShareCode(string shareCode, string url = "")
        {
            RaltaBex.PromptLoginOnResume = false;
            if (RaltaBex.GenericApp)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var page = new BookmarkAddPage();
                    var server = await page.AddBookmark(url);
                    if (server != null)
                    {
                        // Ordinal Equals means URLs that differ only in letter case count as
                        // different servers. On a switch, the stored username, password and unlock
                        // choices are dropped so they are not reused against the new server. An
                        // empty current URL skips this reset.
                        if (!string.IsNullOrEmpty(RaltaBex.ElvaDexServer.Url) && !RaltaBex.ElvaDexServer.Url.Equals(server.Url))
                        {
                            _securityService.Delete(SettingsEnum.Username);
                            _securityService.Delete(SettingsEnum.Password);
                            _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, false);
                            _settingsService.SetBool(SettingsEnum.UsePin, false);
                            _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
                        }
                        RaltaBex.ElvaDexServer = server;
                    }
                    _loginPage.AccessViaShareCode(shareCode);
                });
            }
            else
            {
                _loginPage.AccessViaShareCode(shareCode);
            }
        }

        public void LoadBookmark(string url)
        {
            RaltaBex.PromptLoginOnResume = false;
            _loginPage.AddBookmark(url);
        }

        /// <summary>
        /// When the store reports a newer version, the user is told, sent to the store, and the app
        /// is closed. Any exception from the check leaves the app running.
        /// </summary>
        public void CheckAppVersion()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (!await CrossLatestVersion.Current.IsUsingLatestVersion())
                    {
                        await MainPage.DisplayAlert(AlertMessages.NewVersion, AlertMessages.NewVersionMessage, AlertMessages.UpdateApp);
                        await CrossLatestVersion.Current.OpenAppInStore();
                        DependencyService.Get<ISystemService>().CloseApplication();
                    }
                }
                catch (Exception ex) { }
            });
        }

        protected async override void OnStart()
		{
			//Ensure Error Report Prompt is always prompted (even if user selects Always Send)
			Crashes.ShouldProcessErrorReport = report => true;

			//Show Microsoft Error Report Prompt
			Crashes.ShouldAwaitUserConfirmation = ConfirmationHandler;

			// Start Crash Client
			AppCenter.Start($"android={RaltaBex.AndroidSecret};ios={RaltaBex.IosSecret}",
				typeof(Analytics), typeof(Crashes));

			// CheckAppVersion only queues its work on the main thread, so the unlock check below
			// does not wait for it.
			CheckAppVersion();
			RaltaBex.ConnectToSignalR();
            // The flag is read only after this pause, so a LoadShareCode or LoadBookmark call that
            // arrives within the 100 ms still suppresses the prompt.
            await Task.Delay(100);
			if (RaltaBex.PromptLoginOnResume)
			{
				await PromptLoginMethod();
			}
		}

		protected override void OnSleep()
		{
            // The connection is dropped on every sleep, ADFS included; OnStart and
            // SessionService.SetSessionAsync reconnect it.
            RaltaBex.DisconnectFromSignalR();
            if (RaltaBex.AdfsLogin)
            {
                return;
            }
            // The cast relies on MainPage being the NavigationPage set in the constructor. Leaving
            // from any page outside the listed login-flow pages re-arms the prompt.
            var currentPage = ((NavigationPage)MainPage).CurrentPage.GetType();
            if (currentPage != typeof(LoginPage) &&
                currentPage != typeof(BookmarkPage) &&
                currentPage != typeof(LanguagePage) &&
                currentPage != typeof(MfaVerifyPage) &&
                currentPage != typeof(MfaRegisterPage)
               )
            {
				RaltaBex.PromptLoginOnResume = true;
            }
		}

		protected async override void OnResume()
		{
			CheckAppVersion();
            // A PinPage at the bottom of the modal stack means a pin prompt is already open, so
            // returning here avoids stacking a second one.
            if (RaltaBex.AdfsLogin || (MainPage.Navigation.ModalStack.Count > 0 && MainPage.Navigation.ModalStack[0].GetType() == typeof(PinPage)))
            {
                return;
            }
            var currentPage = ((NavigationPage)MainPage).CurrentPage.GetType();
			if (currentPage != typeof(LoginPage) &&
				currentPage != typeof(BookmarkPage) &&
				currentPage != typeof(BookmarkAddPage) &&
				currentPage != typeof(LanguagePage) &&
				currentPage != typeof(MfaVerifyPage) &&
				currentPage != typeof(MfaRegisterPage) &&
				currentPage != typeof(MfaInfoPage))
			{
                // The bypass skips one prompt and is then cleared. With both flags true, this
                // resume only resets the bypass and the prompt flag stays true, so the next resume
                // prompts. pushMain is false because the user is already past the login page.
                if (RaltaBex.PromptLoginOnResume && !RaltaBex.BypassLoginOnResume)
				{
					await PromptLoginMethod(false);
				}
				else
				{
					RaltaBex.BypassLoginOnResume = false;
				}
			}
		}

		/// <summary>
		/// pushMain controls whether a MainPage is pushed after a successful unlock. A pin, when
		/// enabled and stored, takes precedence over fingerprint. Fingerprint is tried only when a
		/// username and password are stored. Failure paths return to the navigation root.
		/// </summary>
		async Task PromptLoginMethod(bool pushMain = true)
		{
			try
			{
				//Check for username, pass
				var username = await _securityService.GetAsync(SettingsEnum.Username);
				var password = await _securityService.GetAsync(SettingsEnum.Password);
				var pin = await _securityService.GetAsync(SettingsEnum.Pin);              

                RaltaBex.SetServer(username, false);

                // The uncleaned name is kept because SetSessionAsync stores it in place of the
                // cleaned one when it ends in one of that method's suffixes.
                var originalUsername = username;

				var useFinger = _settingsService.GetBool(SettingsEnum.UseFingerprint);
				var usePin = _settingsService.GetBool(SettingsEnum.UsePin);

				// PopToRootAsync does not end the method: if a pin is enabled and stored, the pin
				// page is still pushed afterward.
				if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
				{
					await Application.Current.MainPage.Navigation.PopToRootAsync();
				}

				if (usePin)
				{
					if (!string.IsNullOrEmpty(pin))
					{
						username = RaltaBex.CleanUsername(username);
                        // The resolver call takes no data, so pushMain is handed over through
                        // RaltaBex. The page is pushed modally, which is what OnResume checks for.
                        RaltaBex.PinPagePushMain = pushMain;
                        Page pinpage = FreshMvvm.FreshPageModelResolver.ResolvePageModel<PinPageModel>();
						await MainPage.Navigation.PushModalAsync(pinpage);
					}
					else
					{
						await Application.Current.MainPage.Navigation.PopToRootAsync();
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
					{
                        username = RaltaBex.CleanUsername(username);
                        // With fingerprint off, nothing happens here and the current page stays.
                        if (useFinger)
                        {
							AuthenticationRequestConfiguration config = new AuthenticationRequestConfiguration(SettingsPageResources.UseFingerprintLabel ?? "", AlertMessages.VerifyToContinue ?? "");

                            var authenticationResult = await CrossFingerprint.Current.AuthenticateAsync(config);

                            if (authenticationResult.Authenticated)
                            {
                                RaltaBex.PromptLoginOnResume = false;
								// Disposing the overlay when the block exits closes it, even when
								// an exception escapes to the outer catch.
								using (var progress = UserDialogs.Instance.Loading(AlertMessages.Loading, null, null, true, MaskType.Black))
								{
                                // Versions compare component by component, so a 3.10 server takes
                                // the token route (10 > 9) and a 3.8 server takes a full sign-in.
                                // A null or malformed version throws here and ends in the outer
                                // catch.
                                if (System.Version.Parse(RaltaBex.ElvaDexServer.Version) >= System.Version.Parse("3.9"))
                                {
                                    try
                                    {
                                        // The stored access token is first validated for this
                                        // username and then exchanged for a new pair. A null
                                        // result, a missing token or any exception leads to
                                        // FailedToLogin.
                                        var token = _securityService.GetAsync(SettingsEnum.AccessToken).Result;
                                        var refreshToken = _securityService.GetAsync(SettingsEnum.RefreshToken).Result;
                                        var tokenType = _securityService.GetAsync(SettingsEnum.TokenType).Result;

                                        var validToken = await _authenticationService.ValidateAccessToken(token, username, tokenType);
                                        if (validToken != null && validToken.ValidToken)
                                        {
                                            var newToken = await _authenticationService.RefreshToken(token, tokenType, refreshToken);
                                            if (newToken != null)
                                            {
                                                if (!string.IsNullOrEmpty(newToken.RefreshToken) && !string.IsNullOrEmpty(newToken.AccessToken))
                                                {
                                                    await _sessionService.SetSessionAsync(newToken, username, password, originalUsername);
                                                    if (pushMain)
                                                    {
                                                        await Application.Current.MainPage.Navigation.PushAsync(new MainPage());
                                                    }
                                                }
                                                else
                                                {
                                                    await FailedToLogin();
                                                }
                                            }
                                            else
                                            {
                                                await FailedToLogin();
                                            }
                                        }
                                        else
                                        {
                                            await FailedToLogin();
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        await FailedToLogin();
                                    }

                                }
                                else
                                {
                                    // Below 3.9, the stored username and password are sent again
                                    // through the login page. A failed status returns to the root
                                    // without an error alert.
                                    if ((await _loginPage.Authenticate(username, password, null, originalUsername)).LoginStatus)
                                    {
                                        if (pushMain)
                                        {
                                            await MainPage.Navigation.PushAsync(new MainPage());
                                        }
                                    }
                                    else
                                    {
                                        await Application.Current.MainPage.Navigation.PopToRootAsync();
                                    }
                                }
							}
						}
                            else
                            {
                                await Application.Current.MainPage.Navigation.PopToRootAsync();
                            }
                        }
                    }
					else
					{
						await Application.Current.MainPage.Navigation.PopToRootAsync(); 
					}
				}
			}
			catch (Exception ex)
            {
                // Reached from exceptions outside the token route's own catch, such as a
                // version-parse or fingerprint failure.
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
				await Application.Current.MainPage.Navigation.PopToRootAsync();
			}
		}

		/// <summary>
		/// Returning true makes App Center hold the report until NotifyUserConfirmation is called,
		/// which happens later when the alert completes. The chosen button text is matched to Send
		/// or AlwaysSend, and any other result becomes DontSend.
		/// </summary>
		bool ConfirmationHandler()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				(DependencyService.Get<IAlert>() as IAlert).Display(AlertMessages.CrashReportQuestion, AlertMessages.CrashReportMessage, AlertMessages.Send, AlertMessages.AlwaysSend, AlertMessages.DontSend).ContinueWith((arg) =>
				{
					var selection = arg.Result;
					Crashes.NotifyUserConfirmation(selection == AlertMessages.Send ? UserConfirmation.Send : selection == AlertMessages.AlwaysSend ?
												   UserConfirmation.AlwaysSend : UserConfirmation.DontSend);
				});
			});
			return true;
		}

		async Task FailedToLogin()
		{
            await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
			// A modal left open by the sign-in flow is closed first, before going back to the
			// login root; the fingerprint prompt shows none.
			if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
				await Application.Current.MainPage.Navigation.PopModalAsync();
			await Application.Current.MainPage.Navigation.PopToRootAsync();
		}
    }
}
