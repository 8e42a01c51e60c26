/*
 * Runs the sign-in screen: the constructor styles controls from RaltaBex settings, resolves
 * services through DependencyService and wires the Enter keys and the sign-in button to Login.
 * Login checks the input on the main thread, then calls Authenticate, which refreshes the server
 * settings, asks the authentication service for a token and either goes to an MFA page, stores the
 * session or shows an error. A successful sign-in reaches Authenticated, which picks the next
 * page: first-run fingerprint or PIN setup, password reset, the agreement or the main page.
 * Share-code and bookmark links also enter through this page.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Acr.UserDialogs;
using FreshMvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class LoginPage : ContentPage
    {
        ISettingsService _settingsService;
        ISecurityKeyService _securityService;
        IAuthenticationService _authenticationService;
        IUserService _userService;
        IPropertiesService _propertiesService;
        IEnvironmentsService _environmentsService;
        ISessionService _sessionService;
        /// <summary>
        /// Backing field for AgreementAccepted; Login reads it when the server requires the
        /// agreement to be accepted.
        /// </summary>
        bool _agreementAccepted;

        public bool AgreementAccepted
        {
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value again
                // notifies nobody.
                if (_agreementAccepted != value)
                {
                    _agreementAccepted = value;
                    OnPropertyChanged(nameof(AgreementAccepted));
                }
            }
            get => _agreementAccepted;
        }

        public LoginPage()
        {
            InitializeComponent();
            // Branding values are applied right after InitializeComponent, because the named
            // controls exist only after that call.
            landingImage.IsVisible = RaltaBex.LandingPageImageIsVisible;
            btnConnect.BackgroundColor = RaltaBex.LoginButtonColor;
            btnConnect.TextColor = RaltaBex.LoginButtonTextColor;
            btnSignIn.BackgroundColor = RaltaBex.LoginButtonColor;
            btnSignIn.TextColor = RaltaBex.LoginButtonTextColor;
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            // When LoginBorder is true, the sign-in button gets a rounded border of width 2 and
            // radius 20.
            if (RaltaBex.LoginBorder)
            {
                btnSignIn.BorderWidth = 2;
                btnSignIn.BorderRadius = 20;
                btnSignIn.BorderColor = RaltaBex.LoginBorderColor;

            }

            // A null LoginFieldBackgroundColor leaves both entry fields with their XAML styling;
            // otherwise both get the same colour, margin, font size and height.
            if (RaltaBex.LoginFieldBackgroundColor != null)
            {
                txtUsername.BackgroundColor = RaltaBex.LoginFieldBackgroundColor.Value;
                txtUsername.Margin = new Thickness(0, 4);
                txtUsername.FontSize = 20;
                txtUsername.HeightRequest = 30;
                txtPassword.BackgroundColor = RaltaBex.LoginFieldBackgroundColor.Value;
                txtPassword.Margin = new Thickness(0, 4);
                txtPassword.FontSize = 20;
                txtPassword.HeightRequest = 30;
            }

            if (RaltaBex.DisplayFooter)
            {
                imgLogo.IsVisible = false;
                imgLargeLogo.IsVisible = true;
                footer.IsVisible = true;
            }

            NavigationPage.SetHasNavigationBar(this, false);
            // Registers this instance on RaltaBex.LoginPage, then resolves all seven services
            // once; the fields hold them for the page's lifetime.
            RaltaBex.LoginPage = this;
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _userService = DependencyService.Get<IUserService>();
            _propertiesService = DependencyService.Get<IPropertiesService>();
            _environmentsService = DependencyService.Get<IEnvironmentsService>();
            _sessionService = DependencyService.Get<ISessionService>();

            txtUsername.Completed += (s, e) =>
                                     {
                                         txtPassword.Focus();
                                     };

            // Pressing Enter in the password field signs in directly, unless the server both shows
            // the agreement and requires it, in which case focus moves to the agreement checkbox
            // instead.
            txtPassword.Completed += (s, e) =>
                                     {
                                         if (RaltaBex.ElvaDexServer.ShowAgreement && RaltaBex.ElvaDexServer.AgreementMustAccept)
                                         {
                                             checkAgreement.Focus();
                                         }
                                         else
                                         {
                                             Login(txtUsername.Text, txtPassword.Text);
                                         }
                                     };

            btnSignIn.Clicked += (s, e) =>
                                 {
                                     Login(txtUsername.Text, txtPassword.Text);
                                 };

            // The compound OR can only switch the button on: if XAML already made it visible, a
            // false GenericApp leaves it visible.
            btnBookmarks.IsVisible |= RaltaBex.GenericApp;
        }

        /// <summary>
        /// Re-reads every label from the resource classes, so texts follow the current language
        /// each time the page appears.
        /// </summary>
        void LoadTextFromResources()
        {
            lblVersion.FormattedText = RaltaBex.ApplicationVersion;
            lblSignInAccount.FormattedText = LoginPageResources.SignInToYourAccountLabel;
            lblUsername.FormattedText = LoginPageResources.UsernameLabel;
            txtUsername.Placeholder = LoginPageResources.UsernamePlaceholderLabel;
            lblPassword.FormattedText = LoginPageResources.PasswordLabel;
            txtPassword.Placeholder = LoginPageResources.PasswordPlaceholderLabel;
            btnSignIn.Text = LoginPageResources.SignInLabel;

            // Connect to Server View
            btnLanguage.Text = SettingsPageResources.LanguageLabel;
            btnBookmarks.Text = LoginPageResources.Bookmarks;
            lblConnectServer.FormattedText = LoginPageResources.ConnectServerLabel;
            lblServerUrl.FormattedText = BookmarkAddPageResources.ServerUrl;
            btnConnect.Text = ButtonTexts.Connect;
        }

        /// <summary>
        /// Clears both fields on every appearance, so credentials typed earlier do not survive a
        /// trip to another page and back.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            txtUsername.Text = string.Empty;
            txtPassword.Text = string.Empty;
            LoadTextFromResources();

            // A generic app with an empty server list shows the connect-server view; every other
            // case shows sign-in.
            if (RaltaBex.GenericApp && !RaltaBex.ElvaDexServerList.Any())
            {
                ShowConnectServer();
            }
            else
            {
                ShowSignIn();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (RaltaBex.GenericApp)
            {
                imgLogo.Source = null;
            }

            // The sign-in view is hidden when leaving.
            viewSignIn.Opacity = 0;
        }

        /// <summary>
        /// Returns (LoginStatus, PushAgreement); LoginStatus is true only when a non-empty access
        /// token was received and the session was stored. PushAgreement carries the token's
        /// AcceptAgreement flag. Exceptions other than HttpException are not caught here and reach
        /// the caller.
        /// </summary>
        public async Task<(bool LoginStatus, bool PushAgreement)> Authenticate(string username, string password, IProgressDialog alertDialog, string zedUsername = "")
        {
            try
            {
                // Quick shares of studies incorrectly display as 'Unable to login' rather than 'Network not available'
                if (!CheckNetwork())
                {
                    // Returns (false, false) with no alert from this method; the finally block
                    // still clears the password.
                    return (false, false);
                }

                // Reloads the server settings before authenticating so the MFA and agreement flags
                // read below are current; a null result keeps the existing server settings.
                var availableServer = await _environmentsService.Get(RaltaBex.ElvaDexServer.Url);
                if (availableServer != null)
                {
                    RaltaBex.ElvaDexServer = availableServer;
                    RaltaBex.LocaleSelectorEnabled = availableServer.LocaleSelectorEnabled;
                    RaltaBex.ShowDiagnosticWarning = availableServer.ShowDiagnosticWarning;
                }

                (var mfaRequired, MfaResponse mfaResponse, AccessTokenResponse authentication) = await _authenticationService.Authenticate(username, password);

                // Hide any dialog as it is blocking the next pages
                if (alertDialog != null)
                {
                    alertDialog.Hide();
                }

                // A required MFA check sends the user to the verify page with the credentials and
                // original username and reports failure here, so the caller does not continue.
                if (mfaRequired)
                {
                    await Navigation.PushAsync(new MfaVerifyPage(mfaResponse, username, password, zedUsername));
                    return (false, false);
                }

                // Checked only after mfaRequired is false: when ForceMFA and EnableMFA are both
                // set, even a returned token is not stored and the user goes to MFA registration.
                // The null-conditional accesses pass null code challenge and type when no MFA
                // response came back.
                if (RaltaBex.ElvaDexServer.ForceMFA && RaltaBex.ElvaDexServer.EnableMFA)
                {
                    await Navigation.PushAsync(new MfaRegisterPage(username, password, zedUsername, mfaResponse?.Details?.CodeChallenge, mfaResponse?.Details?.Type));
                    return (false, false);
                }

                if (authentication != null && !string.IsNullOrEmpty(authentication.AccessToken))
                {
                    await _sessionService.SetSessionAsync(authentication, username, password, zedUsername);
                    return (true, authentication.AcceptAgreement);
                }

                // Reached when neither MFA applies and the token is missing or empty.
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok)
                .ConfigureAwait(false);
            }
            catch (HttpException he)
            {
                // On 401 or 403 the stored username, password and PIN are deleted; other HTTP
                // status codes only show the alert.
                if (he.StatusCode == HttpStatusCode.Unauthorized
                    || he.StatusCode == HttpStatusCode.Forbidden)
                {
                    _securityService.Delete(SettingsEnum.Username);
                    _securityService.Delete(SettingsEnum.Password);
                    _securityService.Delete(SettingsEnum.Pin);
                }

                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok)
                .ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit path, including the early returns, and is marshalled to the
                // main thread because this method may resume off it after ConfigureAwait(false).
                Device.BeginInvokeOnMainThread(() =>
                                               {
                                                   txtPassword.Text = string.Empty;
                                               });
            }

            return (false, false);
        }

        /// <summary>
        /// Opens a study from a share code. The server settings are reloaded first so the
        /// birth-date verification flag is current; a null result keeps the current settings, as
        /// a sign-in does. Any failure shows one generic share-link error.
        /// </summary>
        public void AccessViaShareCode(string shareCode)
        {
            // Queues the work on the main thread and returns at once, so the caller cannot await
            // the navigation or see its errors.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var studyService = DependencyService.Get<IStudiesService>();
                    // The null-coalescing keeps the current server object when the refresh returns
                    // null.
                    RaltaBex.ElvaDexServer = await _environmentsService.Get(RaltaBex.ElvaDexServer.Url) ?? RaltaBex.ElvaDexServer;
                    if (RaltaBex.ElvaDexServer.StudyShareDobVerificationEnabled)
                    {
                        await Navigation.PushAsync(new QuickShareAccessVerifyPage(shareCode));
                    }
                    else
                    {
                        var study = await studyService.GetFromShareCode(shareCode);
                        await Navigation.PushAsync(new StudyPage(study, shareCode));
                    }
                }
                catch (Exception)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToAccessStudyWithShareLink, AlertTitles.Error, ButtonTexts.Ok);
                }
            });
        }

        /// <summary>
        /// Uses a BookmarkAddPage without pushing it, only to run its AddBookmark; a null
        /// environment leaves the user on this page.
        /// </summary>
        public void AddBookmark(string url)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var bookmarkAddPage = new BookmarkAddPage();
                var environment = await bookmarkAddPage.AddBookmark(url);
                if (environment != null)
                {
                    await Navigation.PushAsync(new BookmarkPage(), true);
                }
            });
        }

        /// <summary>
        /// Copies the temporary server URL and client id into the active ones before anything else,
        /// so the values chosen on the connect view are used by this attempt.
        /// </summary>
        void Login(string username, string password)
        {
            RaltaBex.ElvaDexServerUrl = RaltaBex.ElvaDexServerUrlTemp;
            RaltaBex.ClientId = RaltaBex.ClientIdTemp;
            // The raw entry is kept and passed to Authenticate as zedUsername, while the cleaned
            // username is the one checked and sent.
            var originalUsername = username;
            RaltaBex.SetServer(username, false);
            username = RaltaBex.CleanUsername(username);

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Disables and dims the sign-in view and fades the button out so a second tap
                // cannot start another attempt while this one runs.
                btnSignInIndicator.IsVisible = true;
                viewSignIn.IsEnabled = false;
                viewSignIn.Opacity = 0.7;
                await btnSignIn.FadeTo(0);

                // Checks run in order (username, password, agreement) and only the first failing
                // one is reported; a blank or whitespace-only value counts as empty.
                if (string.IsNullOrWhiteSpace(username))
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyUsername, AlertTitles.Error, ButtonTexts.Ok);
                }
                else if (string.IsNullOrWhiteSpace(password))
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyPassword, AlertTitles.Error, ButtonTexts.Ok);
                }
                else if (RaltaBex.ElvaDexServer.ShowAgreement && RaltaBex.ElvaDexServer.AgreementMustAccept && !AgreementAccepted)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.AcceptAgreement, AlertTitles.Error, ButtonTexts.Ok);
                }
                else
                {
                    (var authenticated, var pushAgreement) = await Authenticate(username, password, null, originalUsername);
                    if (authenticated)
                    {
                        await Authenticated(pushAgreement);
                    }
                }

                // Restores the view after any branch that returns normally; an exception from
                // Authenticate skips these lines.
                txtPassword.Text = string.Empty;
                btnSignInIndicator.IsVisible = false;
                viewSignIn.IsEnabled = true;
                viewSignIn.Opacity = 1;
                await btnSignIn.FadeTo(1);
            });
        }

        /// <summary>
        /// The first branch is chosen only when no fingerprint, no PIN and no earlier launch are
        /// recorded; in that case the password-reset and agreement checks are not reached for this
        /// sign-in.
        /// </summary>
        public async Task Authenticated(bool pushAgreement)
        {
            var useFingerprint = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            var usePin = _settingsService.GetBool(SettingsEnum.UsePin);
            var hasLaunchedBefore = _settingsService.GetBool(SettingsEnum.HasLaunchedBefore);

            if (!useFingerprint && !usePin && !hasLaunchedBefore)
            {
                // On subsequent logins, we don't want to clear the PIN, so reset it only on first launch.
                await _securityService.SetAsync(SettingsEnum.Pin, string.Empty);
                await PromptLoginMethod();
            }
            else if (await _authenticationService.CheckPasswordResetOnNextLogin())
            {
                await Navigation.PushModalAsync(new PasswordResetPage());
            }
            else if (pushAgreement)
            {
                await Navigation.PushAsync(new AgreementPage());
            }
            else
            {
                await Navigation.PushAsync(new MainPage());
            }
        }

        /// <summary>
        /// On success the fingerprint setting is turned on, the resume prompt is cleared and the
        /// main page is pushed; a failed or cancelled scan leaves the user on the sign-in page.
        /// </summary>
        async Task LoginWithFingerprint()
        {
            try
            {
                // The ?? "" guards pass empty strings rather than null if a resource lookup
                // returns null.
                var request = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(SettingsPageResources.UseFingerprintLabel ?? "", AlertMessages.VerifyToContinue ?? "");
                var result = await Plugin.Fingerprint.CrossFingerprint.Current.AuthenticateAsync(request);
                if (result.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    RaltaBex.PromptLoginOnResume = false;
                    await Navigation.PushAsync(new MainPage());
                }
            }
            catch (Exception)
            {
                // not critical if this fails
            }
        }

        async Task LoginWithPin()
        {
            // The flag is set before the PIN page is resolved and pushed modally.
            RaltaBex.PinPagePushMain = true;
            await Navigation.PushModalAsync(FreshPageModelResolver.ResolvePageModel<PinPageModel>());
        }

        /// <summary>
        /// Offers a quick-sign-in method after a first sign-in; the button label depends on the
        /// platform, e.g. "TouchId" on iOS and "Fingerprint" elsewhere, inserted into the UseLabel
        /// format.
        /// </summary>
        async Task PromptLoginMethod()
        {
            var fingerprintHardwareDetected = await RaltaBex.FingerprintHardwareDetected();
            if (fingerprintHardwareDetected)
            {
                string type;
                if (Device.RuntimePlatform == Device.iOS)
                {
                    type = LoginPageResources.TouchIdLabel;
                }
                else
                {
                    type = LoginPageResources.FingerprintLabel;
                }

                var useBiometricLabel = string.Format(LoginPageResources.UseLabel, type);

                // Passing null as the destruction text leaves the sheet with a cancel button
                // labelled "No" and two choices.
                var result = await DisplayActionSheet(
                string.Format(LoginPageResources.UseFingerprintLoginTitle, type),
                ButtonTexts.No,
                null,
                useBiometricLabel,
                LoginPageResources.UsePinLabel);

                // A dismissed sheet returns null, which is treated the same as "No": the user goes
                // on without one, before HasLaunchedBefore is set, so the prompt appears again after
                // the next login.
                if (result == null || result.Equals(ButtonTexts.No))
                {
                    await Navigation.PushAsync(new MainPage());
                    return;
                }

                // Compared with the formatted label built above, because the sheet returns the
                // exact text of the tapped button.
                if (result.Equals(useBiometricLabel))
                {
                    await LoginWithFingerprint();
                }
                else if (result.Equals(LoginPageResources.UsePinLabel))
                {
                    await LoginWithPin();
                }

                // Set after either choice, whether or not the fingerprint scan or PIN page
                // succeeded.
                _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, true);
            }
            else
            {
                // Without fingerprint hardware only a yes/no PIN question is asked, with "PIN" in
                // the title; HasLaunchedBefore is not set on this branch.
                var usePin = await DisplayAlert(
                string.Format(LoginPageResources.UseFingerprintLoginTitle, "PIN"),
                null,
                ButtonTexts.Yes,
                ButtonTexts.No);
                if (usePin)
                {
                    await LoginWithPin();
                }
                else
                {
                    await Navigation.PushAsync(new MainPage());
                }
            }
        }

        /// <summary>
        /// Copies the checkbox state into AgreementAccepted, which the agreement check in Login
        /// reads.
        /// </summary>
        void OnAgreementAcceptChanged(System.Object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            AgreementAccepted = e.Value;
        }
    }
}
