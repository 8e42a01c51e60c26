/*
 * Runs the sign-in screen. The constructor styles the controls from RaltaBex settings, resolves
 * the services and wires the entry and button events, and OnAppearing shows the environment banner
 * and pop-ups. A sign-in goes from Login, which may switch server and client id by a username
 * suffix and checks network and empty fields, to Authenticate, which calls the authentication
 * service and branches to MFA pages, account activation or session storage, and then to
 * Authenticated, which opens MainPage or asks for a fingerprint or PIN method. AccessViaShareCode
 * opens a study from a share code without signing in. Shared state lives in RaltaBex static
 * members and in the retry counter kept across attempts.
 */
using Acr.UserDialogs;
using FreshMvvm;
using Newtonsoft.Json;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Renderers.CustomEntry;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Resolved once in the constructor from DependencyService and kept for the page's life;
        /// Authenticate and AuthenticateWithToken resolve their own authentication and session
        /// services on each call instead.
        /// </summary>
        private ISystemService _systemsService;
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private IUserService _userService;
        private ISupportService _supportService;
        private IEnvironmentService _environmentService;

        /// <summary>
        /// Counts failed sign-ins that got an HTTP error other than status 0 or 404. It survives
        /// between attempts, and Authenticate resets it to 0 after offering a password reset on the
        /// third counted failure.
        /// </summary>
        private int _retryCounter;
        private string _forgotPasswordUrl;

        public LoginPage()
        {
            InitializeComponent();

            // Built once when the page is created; TrimEnd('/') keeps a trailing slash in the
            // server address from producing a double slash before the path.
            _forgotPasswordUrl = RaltaBex.ElvaDexServer.TrimEnd('/') + "/recover-register-account";

            //remove "Back" text on other navigation pages
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            NavigationPage.SetHasNavigationBar(this, false);

            //set background theme            
            landingBgImage.IsVisible = RaltaBex.UseBackgroundLandingImage;

            // The overlay colour and opacity are only set when the background image is shown;
            // without the image the page takes the navigation bar colour instead.
            if (landingBgImage.IsVisible)
            {
                backgroundOverlay.BackgroundColor = RaltaBex.BackgroundOverlayColor;
                backgroundOverlay.Opacity = RaltaBex.BackgroundOverlayOpacity;
            }
            else
            {
                //no background
                this.BackgroundColor = RaltaBex.NavigationBarColor;

                backgroundOverlay.IsVisible = false;
            }

            //semi transparent overlay on background
            backgroundOverlay.IsVisible = RaltaBex.BackgroundOverlayIsVisible;

            //landing page image
            landingImage.IsVisible = RaltaBex.LandingPageImageIsVisible;

            //position app name
            if (!landingImage.IsVisible)
            {
                // With the landing image hidden, a 40-unit top margin moves the application name
                // down so it does not sit at the very top.
                lblApplicatonName.Margin = new Thickness(0, 40, 0, 0);
            }

            //entry button & color
            btnSignIn.BackgroundColor = RaltaBex.LoginButtonColor;
            btnSignIn.TextColor = RaltaBex.LoginButtonTextColor;

            //share button & color
            btnQuickShare.BackgroundColor = RaltaBex.QuickShareButtonColor;
            btnQuickShare.TextColor = RaltaBex.QuickShareButtonTextColor;

            btnForgotPassword.TextColor = RaltaBex.LandingLinkTextcolor;
            btnLanguage.TextColor = RaltaBex.LandingLinkTextcolor;

            btnBooking.BackgroundColor = RaltaBex.BookingButtonColor;
            btnBooking.TextColor = RaltaBex.BookingButtonTextColor;

            //help button & color
            btnHelp.BackgroundColor = RaltaBex.LoginButtonColor;
            btnHelp.TextColor = RaltaBex.LoginButtonTextColor;

            //buttons border
            if (RaltaBex.LoginBorder)
            {
                //login
                btnSignIn.BorderWidth = 2;
                // Borders are only drawn when LoginBorder is set: sign-in, booking and share
                // buttons get width 2 and radius 16, the help button width 1.5 and radius 10.
                btnSignIn.BorderRadius = 16;
                btnSignIn.BorderColor = RaltaBex.LoginBorderColor;

                //help
                btnHelp.BorderWidth = 1.5;
                btnHelp.BorderRadius = 10;
                btnHelp.BorderColor = RaltaBex.LoginBorderColor;


                //booking
                btnBooking.BorderWidth = 2;
                btnBooking.BorderRadius = 16;
                btnBooking.BorderColor = RaltaBex.QuickShareButtonBorderColor;

                //sharecode
                btnQuickShare.BorderWidth = 2;
                btnQuickShare.BorderRadius = 16;
                btnQuickShare.BorderColor = RaltaBex.QuickShareButtonBorderColor;
            }

            lblApplicatonName.TextColor = RaltaBex.LoginLabelColor;
            lblLogin.TextColor = RaltaBex.LoginLabelColor;
            lblUsername.TextColor = RaltaBex.LoginLabelColor;
            lblPassword.TextColor = RaltaBex.LoginLabelColor;
            lblVersion.TextColor = RaltaBex.LoginLabelColor;
            txtUsername.TextColor = RaltaBex.LoginLabelColor;
            txtPassword.TextColor = RaltaBex.LoginLabelColor;

            //set the logo height
            this.imgLogo.HeightRequest = RaltaBex.LogoHeight;

            //login field placeholder color
            var placeholderColor = RaltaBex.LoginPlaceHolderTextColor;
            txtUsername.PlaceholderColor = RaltaBex.LoginPlaceHolderTextColor;
            txtPassword.PlaceholderColor = RaltaBex.LoginPlaceHolderTextColor;



            // Hides both the button and QuickShareLayout, so no empty container is left when the
            // share code entry is switched off; the booking button below follows the same pattern.
            if (!RaltaBex.ShowShareCodeButton)
            {
                btnQuickShare.IsVisible = false;
                QuickShareLayout.IsVisible = false;
            }


            if (!RaltaBex.ShowBookingButton)
            {
                btnBooking.IsVisible = false;
                BookingLayout.IsVisible = false;
            }


            // Makes this instance reachable through RaltaBex.LoginPage, so its public methods such
            // as AccessViaShareCode can be called without navigating here.
            RaltaBex.LoginPage = this;

            lblApplicatonName.FormattedText = RaltaBex.ApplicationName;

            _systemsService = DependencyService.Get<ISystemService>();
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _userService = DependencyService.Get<IUserService>();
            _supportService = DependencyService.Get<ISupportService>();
            _environmentService = DependencyService.Get<IEnvironmentService>();

            // Pressing Enter on the username moves focus to the password, and Enter on the
            // password signs in exactly like the sign-in button, reading both fields at that
            // moment.
            txtUsername.Completed += (sender, e) =>
            {
                txtPassword.Focus();
            };

            txtPassword.Completed += (sender, e) =>
            {
                Login(txtUsername.Text, txtPassword.Text);
            };

            btnSignIn.Clicked += (sender, e) =>
            {
                Login(txtUsername.Text, txtPassword.Text);
            };

            btnHelp.Clicked += OnHelpTappedAsync;

            lblVersion.FormattedText = RaltaBex.ApplicationVersion;

            btnLanguage.IsVisible = RaltaBex.LocaleSelector;


            //username password background
            if (RaltaBex.LoginFieldBackgroundColor != null)
            {
                // Only when a field background colour is configured; the filled style also needs
                // the margin, the font size of 20 and the height of 30 set here.
                txtUsername.BackgroundColor = RaltaBex.LoginFieldBackgroundColor.Value;
                txtUsername.Margin = new Thickness(0, 4);
                txtUsername.FontSize = 20;
                txtUsername.HeightRequest = 30;

                txtPassword.BackgroundColor = RaltaBex.LoginFieldBackgroundColor.Value;
                txtPassword.Margin = new Thickness(0, 4);
                txtPassword.FontSize = 20;
                txtPassword.HeightRequest = 30;
            }


            LoadTextFromResources();
        }


        /// <summary>
        /// Fills the labels and placeholders from localized resources. The booking button text can
        /// be replaced by naming a resource key in BookingButtonText; if that key finds no text,
        /// the default BookingLabel stays.
        /// </summary>
        private void LoadTextFromResources()
        {
            lblLogin.FormattedText = LoginPageResources.SignInToYourAccountLabel;
            lblUsername.FormattedText = LoginPageResources.UsernameLabel;
            txtUsername.Placeholder = LoginPageResources.UsernamePlaceholderLabel;
            lblPassword.FormattedText = LoginPageResources.PasswordLabel;
            txtPassword.Placeholder = LoginPageResources.PasswordPlaceholderLabel;
            btnSignIn.Text = LoginPageResources.SignInLabel;
            btnQuickShare.Text = LoginPageResources.QuickShareLabel;
            btnForgotPassword.Text = LoginPageResources.ForgotPasswordLabel;
            btnLanguage.Text = LoginPageResources.ChangeLanguageLabel;
            btnBooking.Text = LoginPageResources.BookingLabel;
            btnHelp.Text = MainPageResources.HelpLabel;

            if (!string.IsNullOrEmpty(RaltaBex.BookingButtonText))
            {
                // BookingButtonText is used as a resource key to look up, not as the text to show.
                var btext = LoginPageResources.ResourceManager.GetString(RaltaBex.BookingButtonText);
                if (!string.IsNullOrEmpty(btext))
                {
                    this.btnBooking.Text = btext;
                }
            }
        }

        /// <summary>
        /// Runs each time the page appears, including on return from other pages, so the username
        /// is cleared every time the screen comes back.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            txtUsername.Text = string.Empty;

            if (RaltaBex.EnvironmentValues.ShowLoginBanner && !string.IsNullOrEmpty(RaltaBex.EnvironmentValues.LoginBannerMessage))
            {
                // The banner colour comes from the configured hex string, with a fixed default
                // colour when none is set.
                LoginBannerFrame.BackgroundColor = !string.IsNullOrEmpty(RaltaBex.EnvironmentValues.LoginBannerBackgroundColour) ? Color.FromHex(RaltaBex.EnvironmentValues.LoginBannerBackgroundColour) : Color.FromHex("#3498db");
                LoginBannerLabel.Text = RaltaBex.EnvironmentValues.LoginBannerMessage;
                LoginBanner.IsVisible = true;

                // On iOS, when the scroll view is taller than the display the view is scrolled
                // back to the top so the banner is in view; otherwise a top margin of 30 pushes
                // the banner down. The scroll call is not awaited.
                if (Device.RuntimePlatform == "iOS")
                {
                    if (DeviceDisplay.MainDisplayInfo.Height < MainScrollView.Height)
                    {
                        MainScrollView.ScrollToAsync(0, 0, false);
                    }
                    else
                    {
                        Thickness thickness = new Thickness(10, 30, 10, 5);
                        LoginBanner.Margin = thickness;
                    }
                }

            }


            // When clinic information is on and the user has not set the "NotShowClinicInfo"
            // preference, the dialog is shown and the return skips the login pop-up here;
            // DisplayLoginPopUp shows it once the dialog disappears, so the pop-up always comes
            // after the dialog.
            if (RaltaBex.DisplayOutsideCountryClinicInfo && !Preferences.Get("NotShowClinicInfo", false))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    InformationDialog o = new InformationDialog();
                    // Subscribed before the push, so closing the dialog triggers the login pop-up.
                    o.DisappearingCallBack += DisplayLoginPopUp;
                    await Navigation.PushPopupAsync(o);

                });

                return;
            }


            if (RaltaBex.EnvironmentValues.ShowLoginPopUp && !string.IsNullOrEmpty(RaltaBex.EnvironmentValues.LoginPopUpMessage))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.AlertAsync(RaltaBex.EnvironmentValues.LoginPopUpMessage, null, ButtonTexts.Ok);
                });
            }
        }

        /// <summary>
        /// Authenticates App user, returns True if authentication succeeded
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task<bool> Authenticate(string username, string password, bool refreshMfaToken = false)
        {

            // Returns true only when an access token was received and the session was stored.
            // Every other path returns false after it has navigated or alerted, so callers must
            // not show a further message. refreshMfaToken set to true skips the forced MFA
            // registration; Login always passes false.
            var _authenticationService = DependencyService.Get<IAuthenticationService>();
            var sessionService = DependencyService.Get<ISessionService>();

            try
            {
                // The busy state is posted to the main thread and not awaited, so the request
                // below starts while the button is still fading out.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    btnSignInIndicator.IsVisible = true;
                    viewSignIn.IsEnabled = false;
                    viewSignIn.Opacity = 0.7;

                    await btnSignIn.FadeTo(0, 250);
                });

                // Refreshes RaltaBex.EnvironmentValues before the EnableMFA and ForceMFA checks
                // below read it, and makes sure it is not null.
                CheckEnvironmentValues();

                var response = await _authenticationService.Authenticate(username, password);

                // When the server asks for MFA and the app allows it, the verify page takes over
                // with the credentials; false is returned so the caller does not also run
                // Authenticated.
                if (response.Mfa && RaltaBex.EnvironmentValues.EnableMFA)
                {
                    // Navigate to MFA page
                    await Navigation.PushAsync(new MfaVerifyPage(response.MfaResponse, response.MfaResponse.UserId, username, password));
                    
                    return false;
                }

                // With ForceMFA and EnableMFA on, the user is sent to MFA registration even
                // without an MFA challenge, before any token is stored. The Details values are
                // passed with null-conditional access, so missing details arrive as nulls.
                if (RaltaBex.EnvironmentValues.ForceMFA && RaltaBex.EnvironmentValues.EnableMFA && !refreshMfaToken)
                {
                    await Navigation.PushAsync(new MfaRegisterPage(response.MfaResponse.UserId, username, password, response.MfaResponse.Details?.PhoneNumber, response.MfaResponse.Details?.CodeChallenge, response.MfaResponse.Details?.TelephoneCode, response.MfaResponse.Details?.Type));

                    return false;
                }

                if (response.AccessTokenResponse != null)
                {
                    // AdditionalData means the account still has to be activated: the user is told
                    // so and the browser opens the server address followed by "/" and the returned
                    // code, and no session is stored.
                    if (response.AccessTokenResponse.AdditionalData != null)
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UserAccountMustBeActivated, AlertTitles.Error, ButtonTexts.Ok);
                        await Launcher.OpenAsync(new Uri(RaltaBex.ElvaDexServer + "/" + response.AccessTokenResponse.AdditionalData.Code));

                        return false;
                    }
                    else if (!string.IsNullOrEmpty(response.AccessTokenResponse.AccessToken))
                    {
                        // Only a non-empty access token leads to a stored session, which keeps the
                        // username, password and user id with the token response.
                        await sessionService.SetSessionAsync(response.AccessTokenResponse, username, password, response.AccessTokenResponse.UserId);

                        return true;
                    }
                }

                // Reached when the response had no token response, or one with an empty access
                // token and no AdditionalData.
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);

            }
            catch (Cores.Exceptions.HttpException httpException)
            {
                // Status 0 (no response) and 404 count as a connection problem: the timeout dialog
                // is shown and the retry counter is left alone.
                if (httpException.StatusCode == 0 || httpException.StatusCode == HttpStatusCode.NotFound)
                {
                    await TimeoutModalAsync(httpException.Message);
                    return false;
                }

                _retryCounter++;

                // A 401 or 403 removes the stored username, password and PIN from the secure
                // store, so stored credentials are not reused.
                if (httpException.StatusCode == HttpStatusCode.Unauthorized || httpException.StatusCode == HttpStatusCode.Forbidden)
                {
                    _securityService.Delete(SettingsEnum.Username);
                    _securityService.Delete(SettingsEnum.Password);
                    _securityService.Delete(SettingsEnum.Pin);
                }

                try
                {
                    // The error message is tried as RestrictedAccess JSON. If it parses, the user
                    // is offered reactivation, the link is stored for the restricted WebPage and
                    // false is returned; if parsing or reading it throws, the exception is ignored
                    // and the retry handling below runs.
                    var message = JsonConvert.DeserializeObject<RestrictedAccess>(httpException.Message);
                    var displayPopup = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Title = message.Title, Message = message.Message, OkText = "Reactivate account", CancelText = "Cancel" });

                    RaltaBex.RestrictedAccessPaymentURL = message.Link;

                    if (displayPopup)
                    {
                        await Navigation.PushAsync(new WebPage(WebPageType.RestrictedPage, "", ""));
                    }

                    return false;
                }
                catch (Exception)
                {

                }


                // The counter is raised before this check, so the third counted failure (counter
                // 3) offers a password reset instead of the generic alert, then starts the count
                // again.
                if (_retryCounter > 2)
                {
                    if (await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Message = "Forgot your password?", OkText = "Reset my password", CancelText = "Cancel" }))
                    {
                        await _supportService.OpenBrowserAsync(_forgotPasswordUrl);
                    }

                    _retryCounter = 0;
                    return false;
                }

                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            finally
            {
                // The finally block runs on every exit, including the early returns after MFA
                // navigation, so the password is always cleared and the sign-in controls enabled
                // again.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    txtPassword.Text = string.Empty;
                    btnSignInIndicator.IsVisible = false;
                    viewSignIn.IsEnabled = true;
                    viewSignIn.Opacity = 1;

                    await btnSignIn.FadeTo(1, 250);
                });
            }

            // Reached after the generic failure alerts in the try or the catch.
            return false;
        }



        /// <summary>
        /// Authenticates App user with a token, returns True if authentication succeeded
        /// </summary>
        /// <param name="tokenString"></param>
        /// <returns></returns>
        public async Task<bool> AuthenticateWithToken(string tokenString)
        {

            // Signs in with an existing token string. Unlike Authenticate, it builds the session
            // itself, keeps only the username in the secure store, saves the tokens only when
            // StoreSession is set, loads the current user, connects SignalR and runs Authenticated
            // itself before returning true. It shows no busy state and does not touch the retry
            // counter.
            var _authenticationService = DependencyService.Get<IAuthenticationService>();
            try
            {
                var token = await _authenticationService.AuthenticateWithToken(tokenString);

                if (token != null)
                {
                    if (token.AdditionalData != null)
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UserAccountMustBeActivated, AlertTitles.Error, ButtonTexts.Ok);
                        await Launcher.OpenAsync(new Uri(RaltaBex.ElvaDexServer + "/" + token.AdditionalData.Code));
                    }
                    else
                    {

                        // ExpiresAt is local time plus ExpiresIn seconds; for example an ExpiresIn
                        // of 3600 gives a session that expires one hour from now.
                        var session = new SessionManager()
                        {
                            SessionID = token.AccessToken,
                            UserName = token.Username,
                            RefreshToken = token.RefreshToken,
                            TokenType = token.TokenType,
                            ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn)
                        };

                        await _securityService.SetAsync(SettingsEnum.Username, token.Username);
                        try
                        {
                            // No password is known on this path, so any stored one is removed; an
                            // exception from the delete is ignored so the sign-in goes on.
                            _securityService.Delete(SettingsEnum.Password);
                        }
                        catch (Exception)
                        { }

                        if (RaltaBex.StoreSession)
                        {
                            // The expiry is saved as a 14-digit local time string from year down
                            // to second, in the "yyyyMMddHHmmss" pattern.
                            _settingsService.SetString(SettingsEnum.TokenExpiry, session.ExpiresAt.ToString("yyyyMMddHHmmss"));
                            await _securityService.SetAsync(SettingsEnum.AccessToken, session.SessionID);
                            await _securityService.SetAsync(SettingsEnum.RefreshToken, session.RefreshToken);
                            await _securityService.SetAsync(SettingsEnum.TokenType, session.TokenType);
                        }

                        RaltaBex.SessionManager = session;

                        RaltaBex.CurrentUser = await DependencyService.Get<IUserService>().Get();


                        //connect to signal r
                        RaltaBex.ConnectToSignalR();

                        await Authenticated();
                        return true;
                    }
                }

                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);

            }
            catch (Cores.Exceptions.HttpException httpException)
            {
                if (httpException.StatusCode == HttpStatusCode.Unauthorized || httpException.StatusCode == HttpStatusCode.Forbidden)
                {
                    _securityService.Delete(SettingsEnum.Username);
                    _securityService.Delete(SettingsEnum.Password);
                    _securityService.Delete(SettingsEnum.Pin);
                }
                // Unlike Authenticate, the server's error message is shown as it is, with no
                // parsing and no retry count.
                await UserDialogs.Instance.AlertAsync(httpException.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }

            return false;
        }


        private void Login(string username, string password)
        {
            //set platform values to temp values
            RaltaBex.ElvaDexServer = RaltaBex.ElvaDexServerTemp;
            RaltaBex.ClientId = RaltaBex.ClientIdTemp;

            //check for staging environment
            try
            {
                if (username != null && username.ToLower().EndsWith("@zed", StringComparison.Ordinal))
                {
                    RaltaBex.ElvaDexServer = "https://staging01.example/";
                    RaltaBex.ClientId = "STAGING_CLIENT_ID_PLACEHOLDER";
                    username = username.Substring(0, username.Length - "@zed".Length);
                }

                else if (username != null && username.ToLower().EndsWith("@zedmfa", StringComparison.Ordinal))
                {
                    RaltaBex.ElvaDexServer = "https://mfa-staging.example";
                    RaltaBex.ClientId = "MFA_STAGING_CLIENT_ID_PLACEHOLDER";
                    username = username.Substring(0, username.Length - "@zedmfa".Length);
                }
            }
            catch (Exception)
            {
            }

            // The checks and the sign-in run on the main thread; CheckNetwork shows its own alert,
            // so a false result just returns.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!CheckNetwork()) return;

                if (string.IsNullOrWhiteSpace(username))
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyUsername, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyPassword, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                    return;
                }

                // Authenticated runs only on a true result; the false paths have already navigated
                // or shown their message.
                if (await Authenticate(username, password, false))
                {
                    await Authenticated();
                }
            });
        }

        /// <summary>
        /// Both Internet and ConstrainedInternet count as connected. The alert is posted to the
        /// main thread and not awaited, so the result is returned at once without waiting for the
        /// user.
        /// </summary>
        private bool CheckNetwork()
        {
            bool network = true;
            if (Connectivity.NetworkAccess != NetworkAccess.Internet && Connectivity.NetworkAccess != NetworkAccess.ConstrainedInternet)
            {
                network = false;
            }

            // toast should be in main thread
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!network)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.NoNetworkConnection, AlertTitles.NoNetworkConnection, ButtonTexts.Ok).ConfigureAwait(false);
                }
            });

            return network;
        }

        /// <summary>
        /// Chooses the next step after a successful sign-in. Only when fingerprint and PIN are both
        /// off and HasLaunchedBefore is unset is the user asked to pick a method, and the stored
        /// PIN is emptied first; otherwise MainPage opens directly.
        /// </summary>
        private async Task Authenticated()
        {
            var useFingerprint = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            var usePin = _settingsService.GetBool(SettingsEnum.UsePin);
            var hasLaunchedBefore = _settingsService.GetBool(SettingsEnum.HasLaunchedBefore);
            if (!useFingerprint && !usePin && !hasLaunchedBefore)
            {
                // prompt user for fingerprint or pin login
                await _securityService.SetAsync(SettingsEnum.Pin, string.Empty);

                await PromptLoginMethod();
            }
            else
            {
                await Navigation.PushAsync(new MainPage());
            }
        }

        /// <summary>
        /// On a successful scan, fingerprint sign-in is switched on, PromptLoginOnResume is cleared
        /// and MainPage opens; an unsuccessful result leaves the user on this page.
        /// </summary>
        private async Task LoginWithFingerprint()
        {
            try
            {
                var config = new AuthenticationRequestConfiguration(SettingsPageResources.UseBiometricsLabel ?? "",
                                                                    AlertMessages.VerifyToContinue ?? "");

                // Any failure, including a cancelled prompt, is swallowed and leaves the user on
                // this page.
                var authenticationResult = await CrossFingerprint.Current.AuthenticateAsync(config);
                if (authenticationResult.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    RaltaBex.PromptLoginOnResume = false;

                    await Navigation.PushAsync(new MainPage());
                }
            }
            catch (Exception)
            {

            }
        }

        private async Task LoginWithPin()
        {
            // Sets PinPagePushMain to true, then pushes the PIN page modally, resolving it through
            // FreshMvvm from PinPageModel.
            RaltaBex.PinPagePushMain = true;

            await Navigation.PushModalAsync(FreshPageModelResolver.ResolvePageModel<PageModels.PinPageModel>());
        }

        private async Task PromptLoginMethod()
        {
            // With biometric hardware, an action sheet offers the biometric method or a PIN,
            // labelled Touch ID on iOS and Fingerprint elsewhere; without it, a yes/no alert asks
            // about a PIN only.
            var hardwareSupported = await RaltaBex.FingerprintHardwareDetected();

            if (hardwareSupported)
            {
                string FOorTID = Device.RuntimePlatform == Device.iOS ? LoginPageResources.TouchIdLabel : LoginPageResources.FingerprintLabel;
                string useBiometricLabel = string.Format(LoginPageResources.UseLabel, FOorTID);

                string action = await DisplayActionSheet(string.Format(AlertTitles.UseFingerprintLogin, FOorTID), ButtonTexts.No, null, useBiometricLabel, LoginPageResources.UsePinLabel);

                // A null result means the sheet was dismissed. That is handled like "No": the user
                // goes on without one, and HasLaunchedBefore stays unset, so the prompt returns on
                // the next login.
                if (action == null || action.Equals(ButtonTexts.No))
                {
                    await Navigation.PushAsync(new MainPage());
                    return;
                }
                else if (action.Equals(useBiometricLabel))
                {
                    await LoginWithFingerprint();
                }
                else if (action.Equals(LoginPageResources.UsePinLabel))
                {
                    await LoginWithPin();
                }

                // Set once fingerprint or PIN was chosen, whether or not the fingerprint scan
                // succeeded, so this prompt is not shown again on later sign-ins.
                _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, true);
            }
            else
            {
                // This branch does not set HasLaunchedBefore; "PIN" fills the same title format
                // that names the biometric method in the branch above.
                var usePin = await DisplayAlert(string.Format(AlertTitles.UseFingerprintLogin, "PIN"), null, ButtonTexts.Yes, ButtonTexts.No);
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

        void BtnQuickShare_Clicked(object sender, EventArgs args)
        {
            // The navigation is started and not awaited; the other link handlers below work the
            // same way.
            Navigation.PushAsync(new QuickSharePage(), true);
        }

        void BtnForgotPassword_Clicked(object sender, EventArgs args)
        {
            // Opens the recovery URL built in the constructor; the returned task is not awaited.
            _supportService.OpenBrowserAsync(_forgotPasswordUrl);
        }

        void BtnLanguage_Clicked(object sender, EventArgs args)
        {
            Navigation.PushAsync(new LanguagePage(true), true);
        }

        /// <summary>
        /// ExternalBookingEnabled decides whether the external booking page or the signed-out
        /// booking page is shown.
        /// </summary>
        void BtnBooking_Clicked(object sender, EventArgs args)
        {
            if (RaltaBex.ExternalBookingEnabled)
            {
                Navigation.PushAsync(new WebPage(WebPageType.ExternalBookingPage, "", ""));
            }
            else
            {
                Navigation.PushAsync(new WebPage(WebPageType.BookingNotLoggedIn, "", ""));
            }
        }

        private void BtnCloseBanner_Clicked(object sender, EventArgs e)
        {
            LoginBanner.IsVisible = false;
        }

        /// <summary>
        /// Opens a study from a share code without a sign-in. After a network check the code is
        /// pre-verified; if a short code comes back and the validation type is NameAndDOB, it is
        /// verified at once and the study opens from the long code, and any other type goes to the
        /// verify page. A null response or an empty ShortCode does nothing, and any exception shows
        /// one generic alert.
        /// </summary>
        public void AccessViaShareCode(string shareCode)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (!CheckNetwork()) return;

                    var shareService = DependencyService.Get<IShareService>();
                    var studyService = DependencyService.Get<IStudiesService>();

                    var request = new ShareCodePreVerifyRequest()
                    {
                        Code = shareCode
                    };

                    var response = await shareService.RequestPreVerify(request);
                    if (response != null && !string.IsNullOrEmpty(response.ShortCode))
                    {
                        if (response.QuickShareValidationTypeEnum == QuickShareValidationTypeEnum.NameAndDOB)
                        {
                            var verifyRequest = new ShareCodeVerifyRequest()
                            {
                                Code = response.ShortCode
                            };
                            var verifyResponse = await shareService.RequestVerify(verifyRequest);

                            Study study = await studyService.GetFromShareCode(verifyResponse.LongCode);

                            await Navigation.PushAsync(new StudyPage(study, verifyResponse.LongCode));
                            return;
                        }

                        await Navigation.PushAsync(new QuickShareAccessVerifyPage(response));
                    }
                }
                catch (Exception)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToAccessStudyWithShareLink, AlertTitles.Error,
                        ButtonTexts.Ok);
                }
            });
        }

        /// <summary>
        /// Attached as the clinic dialog's DisappearingCallBack, so the login pop-up that
        /// OnAppearing skipped appears after the dialog closes, under the same condition.
        /// </summary>
        private void DisplayLoginPopUp(object sender, EventArgs e)
        {
            if (RaltaBex.EnvironmentValues.ShowLoginPopUp && !string.IsNullOrEmpty(RaltaBex.EnvironmentValues.LoginPopUpMessage))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Acr.UserDialogs.UserDialogs.Instance.AlertAsync(RaltaBex.EnvironmentValues.LoginPopUpMessage, null, ButtonTexts.Ok);
                }
            );
            }
        }

        /// <summary>
        /// An async void event handler, so exceptions must be caught here; a failure to open the
        /// help centre shows an alert instead.
        /// </summary>
        private async void OnHelpTappedAsync(object sender, EventArgs args)
        {
            try
            {
                await _supportService.OpenBrowserAsync(RaltaBex.EnvironmentValues.HelpCentreUrl);
            }
            catch (Exception)
            {
                await DisplayAlert(AlertTitles.Error, AlertMessages.OpenBrowserError, ButtonTexts.Ok);
            }
        }
        /// <summary>
        /// The Help button is the OK choice and the OK button is the cancel choice, so a true
        /// result means the user asked for help.
        /// </summary>
        private async Task TimeoutModalAsync(string message)
        {
            var onDisplay = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Title = AlertTitles.Error + " - " + AlertTitles.UnableConnectTitle,
                Message = message, OkText = ButtonTexts.Help, CancelText = ButtonTexts.Ok  });

            if (onDisplay)
            {
                try
                {
                    await _supportService.OpenBrowserAsync(RaltaBex.EnvironmentValues.HelpCentreUrl);
                }
                catch (Exception)
                {
                    await DisplayAlert(AlertTitles.Error, AlertMessages.OpenBrowserError, ButtonTexts.Ok);
                }
            }
        }

        /// <summary>
        /// If the environment service throws, the previous RaltaBex.EnvironmentValues is kept. The
        /// finally block makes sure the value is never null and fills an empty HelpCentreUrl from
        /// DefaultHelpCenterUrl; for example, fetched values with an empty URL and a non-empty
        /// default get the default. When both are empty, the URL stays empty.
        /// </summary>
        private void CheckEnvironmentValues()
        {
            try
            {
                RaltaBex.EnvironmentValues = _environmentService.Get();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (RaltaBex.EnvironmentValues == null)
                {
                    RaltaBex.EnvironmentValues = new EnvironmentValues
                    {
                        HelpCentreUrl = RaltaBex.DefaultHelpCenterUrl
                    };
                }
                else if(string.IsNullOrEmpty(RaltaBex.EnvironmentValues.HelpCentreUrl) && !string.IsNullOrEmpty(RaltaBex.DefaultHelpCenterUrl))
                {
                    RaltaBex.EnvironmentValues.HelpCentreUrl = RaltaBex.DefaultHelpCenterUrl;
                }
            }
        }

    }
}
