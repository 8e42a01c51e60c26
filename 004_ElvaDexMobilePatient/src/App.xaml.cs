/*
 * Builds the app's navigation stack on a login page and decides, on start and resume, whether the
 * user must confirm their identity again before continuing. The shared flag
 * RaltaBex.PromptLoginOnResume drives this. The constructor sets it, OnSleep arms it when the app
 * leaves a page past the sign-in flow, and LoadShareCode or a passed biometric check clears it.
 * PromptLoginMethod reads stored credentials. With biometrics it either signs in again with the
 * password or, when MFA is on, validates and refreshes the stored tokens and hands them to the
 * session service. With a PIN it shows a modal PIN page instead. Start and resume also run a store
 * version check that sends outdated installs to the store.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Plugin.LatestVersionStore;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Interfaces;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Pages;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using FreshMvvm;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient
{
    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// Kept as the root page so LoadShareCode and LoadFromToken can call it directly, whatever
        /// page is showing.
        /// </summary>
        private LoginPage _loginPage;
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private IEnvironmentService _environmentService;
        private IAuthenticationService _authenticationService;
        private ISessionService _sessionService;

        public App()
        {
            InitializeComponent();
            // Makes the Android window resize when the soft keyboard opens, rather than panning.
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.SetWindowSoftInputModeAdjust(this, Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);
            // Runs before any page is created below.
            LanguageManger.SetLanguage(RaltaBex.Language.CultureName);

            //Initialize service
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _environmentService = DependencyService.Get<IEnvironmentService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _sessionService = DependencyService.Get<ISessionService>();

            // This leaves RaltaBex.EnvironmentValues non-null, which PromptLoginMethod depends
            // on when it reads EnableMFA.
            CheckEnvironmentValues();

            _loginPage = new LoginPage();
            MainPage = new NavigationPage(_loginPage)
            {
                BarBackgroundColor = RaltaBex.NavigationBarColor,
                BarTextColor = RaltaBex.NavigationBarTextColor
            };

            // Starts true so OnStart prompts for identity unless LoadShareCode clears it first.
            RaltaBex.PromptLoginOnResume = true;
            // Records the running version with Xamarin.Essentials VersionTracking.
            VersionTracking.Track();

            // On a launch where HasLaunchedBefore is false, every secure-storage entry is wiped,
            // so entries that outlive an uninstall (as the iOS keychain can) are not read as this
            // install's credentials.
            if (!_settingsService.GetBool(SettingsEnum.HasLaunchedBefore))
                _securityService.DeleteAll();
        }

        /// <summary>
        /// Turns off the resume/start prompt before handing the code to the login page, so entering
        /// by share code skips the biometric or PIN check.
        /// </summary>
        public void LoadShareCode(string shareCode)
        {
            RaltaBex.PromptLoginOnResume = false;
            _loginPage.AccessViaShareCode(shareCode);
        }

        public void LoadFromToken(string token)
        {
            // The token sign-in navigates pages, so it is run on the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _loginPage.AuthenticateWithToken(token);
            });
        }

        protected override async void OnStart()
        {
            // Every crash report is processed, but ConfirmationHandler decides whether it is sent.
            Crashes.ShouldProcessErrorReport = report => true;    // return true if the crash report should be processed, otherwise false.
            Crashes.ShouldAwaitUserConfirmation = ConfirmationHandler;
            // Starts App Center with one app key per platform, enabling Analytics and Crashes.
            AppCenter.Start($"android={RaltaBex.AndroidSecret};" + $"ios={RaltaBex.IosSecret}", typeof(Analytics), typeof(Crashes));

            CheckAppVersion();
            //Connect to signalR on start
            RaltaBex.ConnectToSignalR();

            // The flag is read only after a 100 ms pause, so a LoadShareCode call made during that
            // pause still suppresses the prompt; pushMain is true because only the login page is
            // on the stack at this point.
            await Task.Delay(100);
            if (RaltaBex.PromptLoginOnResume)
                await PromptLoginMethod(true);
        }

        protected override void OnSleep()
        {
            RaltaBex.DisconnectFromSignalR();
            // The cast relies on MainPage being the NavigationPage set in the constructor.
            var pageType = ((NavigationPage)MainPage).CurrentPage.GetType();

            // The prompt is armed only when sleeping on a page past the sign-in flow. MfaInfoPage
            // is not in this list, so sleeping there sets the flag, but OnResume still skips the
            // prompt on that page.
            if (pageType != typeof(LoginPage) &&
                pageType != typeof(LanguagePage) &&
                pageType != typeof(WebPage) &&
                pageType != typeof(MfaVerifyPage) &&
                pageType != typeof(MfaRegisterPage))
            {
                RaltaBex.PromptLoginOnResume = true;
            }
        }

        protected override async void OnResume()
        {
            CheckAppVersion();
            // If a PinPage is already the first modal, resuming does nothing, so a second PIN
            // prompt is not stacked on it.
            if (MainPage.Navigation.ModalStack.Count > 0 &&
                MainPage.Navigation.ModalStack[0].GetType() == typeof(PinPage))
            {
                return;
            }
            
            var pageType = ((NavigationPage)MainPage).CurrentPage.GetType();

            if (pageType != typeof(LoginPage) &&
                pageType != typeof(LanguagePage) &&
                pageType != typeof(WebPage) &&
                pageType != typeof(MfaVerifyPage) &&
                pageType != typeof(MfaRegisterPage) &&
                pageType != typeof(MfaInfoPage))
            {
                // BypassLoginOnResume skips one prompt and is reset whenever no prompt is shown.
                // pushMain is false because the main page is already on the stack after a resume.
                if (RaltaBex.PromptLoginOnResume && !RaltaBex.BypassLoginOnResume)
                    await PromptLoginMethod(false);
                else
                    RaltaBex.BypassLoginOnResume = false;
            }
        }

        /// <summary>
        /// Compares the installed version with the store listing. If it is older, a one-button
        /// alert is shown, the store page opens and the app closes, so an outdated version cannot
        /// be kept in use. Any exception, such as no network, leaves the app running unchecked.
        /// </summary>
        public void CheckAppVersion()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    bool isUsingLatestVersion = await CrossLatestVersion.Current.IsUsingLatestVersion();

                    if (!isUsingLatestVersion)
                    {
                        await MainPage.DisplayAlert(AlertMessages.NewVersion, AlertMessages.NewVersionMessage, AlertMessages.UpdateApp);

                        await CrossLatestVersion.Current.OpenAppInStore();
                        DependencyService.Get<ISystemService>().CloseApplication();
                    }

                }
                catch (Exception ex)
                {
                    // Unable to get latest version number
                }

            });
        }

        /// <summary>
        /// Fingerprint takes precedence over PIN. If neither is enabled, only the empty-credential
        /// check below can act. The empty-credential branch does not return, so the fingerprint and
        /// PIN branches still run after it.
        /// </summary>
        private async Task PromptLoginMethod(bool pushMain)
        {
            try
            {
                var username = await _securityService.GetAsync(SettingsEnum.Username);
                var password = await _securityService.GetAsync(SettingsEnum.Password);
                var pin = await _securityService.GetAsync(SettingsEnum.Pin);
                // GetInt gives 0 when no user id was stored and null only if Preferences throws.
                var userId = _settingsService.GetInt(SettingsEnum.UserId);
                var useFingerprint = _settingsService.GetBool(SettingsEnum.UseFingerprint);
                var usePin = _settingsService.GetBool(SettingsEnum.UsePin);

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    await Current.MainPage.Navigation.PopToRootAsync();
                }

                if (useFingerprint)
                {

                    // The `?? ""` keeps the dialog from receiving null resource strings.
                    var dialogConfig = new AuthenticationRequestConfiguration
                        (SettingsPageResources.UseBiometricsLabel ?? "", AlertMessages.VerifyToContinue ?? "");

                    var result = await CrossFingerprint.Current.AuthenticateAsync(dialogConfig);

                    if (result.Authenticated)
                    {
                        // Cleared as soon as the biometric check passes, before any server call.
                        RaltaBex.PromptLoginOnResume = false;
                        // Without MFA, the stored username and password are sent through the login
                        // page again. With MFA, the stored tokens are checked and refreshed
                        // instead of signing in with the password.
                        if (!RaltaBex.EnvironmentValues.EnableMFA)
                        {
                            if (await RaltaBex.LoginPage.Authenticate(username, password))
                            {
                                if (pushMain)
                                    await MainPage.Navigation.PushAsync(new MainPage());
                            }
                            else
                            {
                                await Current.MainPage.Navigation.PopToRootAsync();
                            }
                        }
                        // MFA LOGIC
                        else
                        {
                            // These tokens exist only if SessionService persisted them, which it
                            // does when RaltaBex.StoreSession is set.
                            var token = _securityService.GetAsync(SettingsEnum.AccessToken).Result;
                            var refreshToken = _securityService.GetAsync(SettingsEnum.RefreshToken).Result;
                            var tokenType = _securityService.GetAsync(SettingsEnum.TokenType).Result;

                            // Only a token the server reports valid is refreshed, and the refresh
                            // counts only if it returns both a new access token and a new refresh
                            // token.
                            var validateTokenResponse = await _authenticationService.ValidateAccessToken(token, userId.Value, tokenType);
                            if (validateTokenResponse != null && validateTokenResponse.ValidToken)
                            {
                                var response = await _authenticationService.RefreshToken(token, tokenType, refreshToken);
                                if (response != null && !string.IsNullOrEmpty(response.RefreshToken) && !string.IsNullOrEmpty(response.AccessToken))
                                {
                                    // Stores the refreshed tokens, loads the current user and
                                    // reconnects SignalR before the main page is pushed.
                                    await _sessionService.SetSessionAsync(response, username, password, userId.Value);

                                    if (pushMain)
                                        await MainPage.Navigation.PushAsync(new MainPage());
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
                    }
                    else
                    {
                        // A failed or cancelled biometric check returns to the login page.
                        await Current.MainPage.Navigation.PopToRootAsync();
                    }
                }

                else if (usePin)
                {
                    if (!string.IsNullOrEmpty(pin))
                    {
                        // Carries pushMain to the PIN flow through shared state, because the page
                        // is resolved without arguments.
                        RaltaBex.PinPagePushMain = pushMain;
                        // FreshMvvm builds the page bound to PinPageModel.
                        var pinPage = FreshPageModelResolver.ResolvePageModel<PageModels.PinPageModel>();

                        await Current.MainPage.Navigation.PushModalAsync(pinPage);
                    }
                    else
                        await Current.MainPage.Navigation.PopToRootAsync();
                }

            }
            catch (Exception ex)
            {
                // Any exception in the flow, including a missing stored user id, shows a generic
                // error and returns to login.
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                await Current.MainPage.Navigation.PopToRootAsync();
            }
        }

        /// <summary>
        /// Returning true tells App Center to hold the report until NotifyUserConfirmation is
        /// called. That call happens later, after the user picks a button in the platform alert.
        /// For example, tapping the AlwaysSend text maps to UserConfirmation.AlwaysSend, and any
        /// answer other than Send or AlwaysSend is treated as DontSend.
        /// </summary>
        private bool ConfirmationHandler()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IAlert>()
                    .Display(AlertMessages.CrashReportQuestion, AlertMessages.CrashReportMessage, new[]
                    {
                        AlertMessages.Send, AlertMessages.AlwaysSend, AlertMessages.DontSend
                    })
                    .ContinueWith((Task<string> arg) =>
                    {
                        // The continuation runs only after the alert task completes, so reading
                        // Result here does not wait.
                        var action = arg.Result;

                        // Handle selecting the button the alert.
                        UserConfirmation? userConfirmation = null;
                        if (action == AlertMessages.Send)
                            userConfirmation = UserConfirmation.Send;
                        else if (action == AlertMessages.AlwaysSend)
                            userConfirmation = UserConfirmation.AlwaysSend;
                        else
                            userConfirmation = UserConfirmation.DontSend;
                        Crashes.NotifyUserConfirmation(userConfirmation.GetValueOrDefault());
                    });
            });
            return true;
        }

        /// <summary>
        /// Guarantees EnvironmentValues is non-null after the call. If loading throws or returns
        /// null, a fresh object carrying only the default help URL is used. If loading succeeds but
        /// has no help URL, the default is filled in when one exists.
        /// </summary>
        private void CheckEnvironmentValues()
        {
            try
            {
                RaltaBex.EnvironmentValues = _environmentService.Get();
            }
            catch (Exception ex)
            {

            }
            finally
            {
                if (RaltaBex.EnvironmentValues == null)
                {
                    RaltaBex.EnvironmentValues = new EnvironmentValues
                    {
                        HelpCentreUrl = RaltaBex.DefaultHelpCenterUrl,
                    };
                }
                else
                {
                    if (string.IsNullOrEmpty(RaltaBex.EnvironmentValues.HelpCentreUrl) && !string.IsNullOrEmpty(RaltaBex.DefaultHelpCenterUrl))
                        RaltaBex.EnvironmentValues.HelpCentreUrl = RaltaBex.DefaultHelpCenterUrl;
                }
            }
        }

        /// <summary>
        /// Shows the error, then dismisses the top modal and returns the navigation stack to the
        /// login root.
        /// </summary>
        private async Task FailedToLogin()
        {
            await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
            await Current.MainPage.Navigation.PopModalAsync();
            await Current.MainPage.Navigation.PopToRootAsync();
        }
    }
}
