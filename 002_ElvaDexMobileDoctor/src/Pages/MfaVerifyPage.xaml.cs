/*
 * Runs the second login step, in which the user enters a one-time code sent by SMS or produced by
 * an authenticator app. The constructor resolves services and draws the page from the current MFA
 * response. The resend and switch-method handlers replace that response, and the verify handler
 * reads its Sid, code challenge and type from it. A successful verify stores the session and then
 * either offers fingerprint or PIN login on first launch, opens a password reset, or opens the
 * main page. Failures alert the user and pop to the root page.
 */
using System;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.PageModels;
using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Cores;
using Plugin.Fingerprint.Abstractions;
using Plugin.Fingerprint;
using FreshMvvm;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Renderers.CustomEntry;
using ElvaDex.Mobile.Doctor.Renderers.CustomButtons;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MfaVerifyPage : ContentPage
    {
        /// <summary>
        /// Services are resolved once, in the constructor, through the Xamarin DependencyService.
        /// </summary>
        private readonly IAuthenticationService _authenticationService;
        private readonly ISettingsService _settingsService;
        private readonly ISecurityKeyService _securityService;
        private readonly ISessionService _sessionService;
        /// <summary>
        /// The current MFA state. Resend and switch replace it, so verify always sends the Sid,
        /// code challenge and type from the latest request.
        /// </summary>
        private MfaResponse _mfaResponse;
        private string _username;
        /// <summary>
        /// Kept so that resend can call Authenticate again and so that a successful verify can pass
        /// it to SetSessionAsync.
        /// </summary>
        private string _password;
        private string _zedUsername;
        private bool _mfaRegister;
        private string _teleCode;
        private string _mobileNumber;
        /// <summary>
        /// Resend cooldown in seconds, used as the countdown start value.
        /// </summary>
        private readonly int _sendInterval = 30;
        public MfaVerifyPage(MfaResponse mfaResponse,
                             string username,
                             string password,
                             string zedUsername)
        {
            // Must run before LoadPageContent, which reads and sets the named XAML controls.
            InitializeComponent();
            _sessionService = DependencyService.Get<ISessionService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _mfaResponse = mfaResponse;
            _username = username;
            _password = password;
            _zedUsername = zedUsername;
            LoadPageContent();
        }

        public MfaVerifyPage(MfaResponse mfaResponse,
                             string username,
                             string password,
                             string zedUsername,
                             bool mfaRegister,
                             string teleCode,
                             string mobileNumber) : this(mfaResponse, username, password, zedUsername)
        {
            // These fields are set only after the chained constructor has already run
            // LoadPageContent, so that first load sees _mfaRegister as false and _teleCode and
            // _mobileNumber as null; the alternative method it may have shown is hidden again.
            _mfaRegister = mfaRegister;
            _teleCode = teleCode;
            _mobileNumber = mobileNumber;
            // The &= only ever hides the layout: registration hides it, and a layout that is
            // already hidden stays hidden.
            AlternativeMethodLayout.IsVisible &= !mfaRegister;
        }

        /// <summary>
        /// Fills the visible layout's labels from the resource strings. It is called only from
        /// LoadPageContent, after Details has been checked for null.
        /// </summary>
        void LoadTextFromResources()
        {
            lblVerifyAccess.FormattedText = LabelMessages.VerifyAccess;

            if (_mfaResponse.Details.Type == MFATypeEnum.SMS)
            {
                // A null CodeLength falls back to 6 digits in the prompt.
                lblOtpSendTo.Text = string.Format(LabelMessages.EnterOtp, _mfaResponse.Details.CodeLength ?? 6);
                lblMobile.Text = _mfaResponse.Details.PhoneNumber;
                // A null ValidPeriod makes the lifted division null, so 10 minutes is shown. A
                // ValidPeriod of 300 seconds shows 5.
                lblOtpExpire.FormattedText = string.Format(LabelMessages.OtpExpireAfter, _mfaResponse.Details.ValidPeriod / 60 ?? 10);
                spanResendConfirm.Text = LabelMessages.NotReceiveCode;
                spanResend.Text = LabelMessages.Resend;
            }
            else
            {
                lblEnterTotp.Text = LabelMessages.EnterTotp;
            }

            // The alternative-method text is set only when LoadPageContent has already decided to
            // show that link.
            if (AlternativeMethodLayout.IsVisible)
            {
                spanAlternativeMethod.Text = LabelMessages.UseAlternativeMethod;
            }

            btnVerify.Text = ButtonTexts.Verify;
        }

        /// <summary>
        /// Starts a visible cooldown on the resend link and requests a new code. A register flow
        /// calls RegisterMFA again; a login flow calls Authenticate again.
        /// </summary>
        async void OnResendLink_TappedAsync(object sender, EventArgs e)
        {
            try
            {
                // Local copy that the timer closure counts down. Each tap starts again from
                // _sendInterval.
                int countdown = _sendInterval;
                Device.BeginInvokeOnMainThread(() =>
                {
                    spanResend.TextDecorations = TextDecorations.None;
                    spanResend.TextColor = Color.Gray;
                    // Unhooking the handler stops taps during the cooldown from starting another
                    // request and another timer.
                    resendTapped.Tapped -= OnResendLink_TappedAsync;
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        // Starting from 30, the ticks show 29s through 0s. The tick after that
                        // finds 0, rehooks the handler, restores the text, and returns false to
                        // stop the timer.
                        if (countdown == 0)
                        {
                            resendTapped.Tapped += OnResendLink_TappedAsync;
                            spanResend.Text = LabelMessages.Resend;
                            spanResend.TextColor = Color.FromHex("#3498db");
                            return false;
                        }
                        spanResend.Text = (--countdown).ToString() + "s";
                        return true;
                    });
                });

                // Both paths overwrite _mfaResponse. Only the middle item of the Authenticate
                // tuple is kept.
                if (_mfaRegister)
                    _mfaResponse = await _authenticationService.RegisterMFA(_username, _teleCode, _mobileNumber, _mfaResponse.Details.CodeChallenge);
                else
                {
                    (_, _mfaResponse, _) = await _authenticationService.Authenticate(_username, _password);
                }

                await UserDialogs.Instance.AlertAsync(AlertMessages.OtpSent, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (HttpException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the entered code with the current MFA state. A non-null token is stored as the
        /// session, and control moves to Authenticated.
        /// </summary>
        async void btnVerify_ClickedAsync(object sender, EventArgs e)
        {
            // Empty input is rejected before any UI change or request.
            if (string.IsNullOrEmpty(otpValue.Text))
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(AlertMessages.EnterOtp, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                return;
            }

            // The spinner and disabled button are queued on the main thread and never reset in
            // this method. A failed verify, a null token or any other error pops to root.
            Device.BeginInvokeOnMainThread(async () =>
            {
                loadingIndicator.IsVisible = true;
                btnVerify.IsEnabled = false;
                btnVerify.Opacity = 0.7;
                await btnVerify.FadeTo(0);
            });
            try
            {
                // The register flag, tele code and mobile number are passed as well, so the same
                // call serves both registration and login.
                var _accessToken = await _authenticationService.VerifyMfa(_username,
                                                                      _mfaResponse.Details.Sid,
                                                                      otpValue.Text,
                                                                      _mfaRegister,
                                                                      _teleCode,
                                                                      _mobileNumber,
                                                                      _mfaResponse.Details.CodeChallenge,
                                                                      _mfaResponse.Details.Type);
                // The session must be stored before Authenticated, which may push the main page.
                if (_accessToken != null)
                {
                    await _sessionService.SetSessionAsync(_accessToken, _username, _password, _zedUsername);
                    await Authenticated();
                }
                else
                {
                    // After ConfigureAwait(false) the code may continue off the UI thread, so
                    // navigation is queued on the main thread.
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopToRootAsync();
                    });
                }
            }
            catch (HttpException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
            catch (Exception)
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
        }

        /// <summary>
        /// Asks the server to move from the current code type to the other one. If the response has
        /// Details, it becomes the page state and the layouts are redrawn.
        /// </summary>
        async void OnAlternativeMethodLink_TappedAsync(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Dims the link as soon as it is tapped.
                    spanAlternativeMethod.TextColor = Color.Gray;
                });

                // SMS switches to TOTP. Any other type switches to SMS.
                var mfaType = _mfaResponse.Details.Type == MFATypeEnum.SMS ? MFATypeEnum.TOTP : MFATypeEnum.SMS;
                var switchMFAResponse = await _authenticationService.SwitchMFA(sid: _mfaResponse.Details.Sid, username: _username, codeChallenge: _mfaResponse.Details.CodeChallenge, fromOtpType: _mfaResponse.Details.Type, otpType: mfaType);
                // A null response or null Details leaves the page unchanged.
                if (switchMFAResponse != null && switchMFAResponse.Details != null)
                {
                    _mfaResponse = switchMFAResponse;
                    // A TOTP response clears _mobileNumber, so later verify calls send no number.
                    // An SMS response takes the new phone number.
                    _mobileNumber = switchMFAResponse.Details.Type == MFATypeEnum.SMS ? switchMFAResponse.Details.PhoneNumber : null;
                    // This reruns the layout choice and the texts. The alternative link can be set
                    // visible there but is never hidden there.
                    LoadPageContent();
                }
            }
            catch (HttpException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses where to go after login from three stored flags. This first-launch case is not
        /// checked for a forced password reset.
        /// </summary>
        async Task Authenticated()
        {
            var useFingerprint = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            var usePin = _settingsService.GetBool(SettingsEnum.UsePin);
            var hasLaunchedBefore = _settingsService.GetBool(SettingsEnum.HasLaunchedBefore);

            // This case applies only when neither fingerprint nor PIN is enabled and the app has
            // never launched before. In that case the stored PIN is cleared first.
            if (!useFingerprint && !usePin && !hasLaunchedBefore)
            {
                await _securityService.SetAsync(SettingsEnum.Pin, string.Empty);
                await PromptLoginMethod();
                // The flag is set only after the prompt finishes, so an exception in the prompt
                // leaves first-launch handling in place.
                _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, true);
            }
            else if (await _authenticationService.CheckPasswordResetOnNextLogin())
            {
                await Navigation.PushModalAsync(new PasswordResetPage());
            }
            else
            {
                await Navigation.PushAsync(new MainPage());
            }
        }

        /// <summary>
        /// Offers a quick-login method. With fingerprint hardware the user chooses biometric, PIN
        /// or no. Without it the user answers a yes/no question about a PIN. Every path that does
        /// not set one up pushes the main page.
        /// </summary>
        async Task PromptLoginMethod()
        {
            var useFingerprint = await RaltaBex.FingerprintHardwareDetected();
            if (useFingerprint)
            {
                // Only the label wording differs between iOS and other platforms. The flow is the
                // same.
                var fingerprintTextLabel = Device.RuntimePlatform == "iOS"
                                         ? LoginPageResources.TouchIdLabel
                                         : LoginPageResources.FingerprintLabel;

                string useBiometricLabel = string.Format(LoginPageResources.UseLabel, fingerprintTextLabel);
                var result = await DisplayActionSheet(
                                string.Format(LoginPageResources.UseFingerprintLoginTitle, fingerprintTextLabel), ButtonTexts.No, null,
                            useBiometricLabel,
                            LoginPageResources.UsePinLabel
                    );
                // The action sheet returns null when dismissed, which is taken as "No".
                if (useBiometricLabel.Equals(result))
                    await LoginWithFingerprint();
                else if (LoginPageResources.UsePinLabel.Equals(result))
                    await LoginWithPin();
                else
                    await Navigation.PushAsync(new MainPage());
            }
            else
            {
                // The fingerprint title format is reused with "PIN" filled in.
                if (await DisplayAlert(string.Format(LoginPageResources.UseFingerprintLoginTitle, "PIN"), null,
                   ButtonTexts.Yes, ButtonTexts.No))
                    await LoginWithPin();
                else
                    await Navigation.PushAsync(new MainPage());

            }
        }

        /// <summary>
        /// Runs a fingerprint check. Success turns on fingerprint login and clears
        /// RaltaBex.PromptLoginOnResume, and the main page is pushed after the check whether or not
        /// it succeeded.
        /// </summary>
        async Task LoginWithFingerprint()
        {
            try
            {
                // The empty-string fallbacks keep null resource texts out of the request
                // configuration.
                var authRequestConfig = new AuthenticationRequestConfiguration(SettingsPageResources.UseFingerprintLabel ?? "", AlertMessages.VerifyToContinue ?? "");
                var authResult = await CrossFingerprint.Current.AuthenticateAsync(authRequestConfig);

                // A failed or cancelled scan leaves the setting unchanged and goes on as "No" does.
                if (authResult.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    RaltaBex.PromptLoginOnResume = false;
                }
                await Navigation.PushAsync(new MainPage());
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Sets RaltaBex.PinPagePushMain, then opens the PIN page modally through the FreshMvvm
        /// resolver for PinPageModel.
        /// </summary>
        async Task LoginWithPin()
        {
            RaltaBex.PinPagePushMain = true;
            await Navigation.PushModalAsync(
                FreshPageModelResolver.ResolvePageModel<PinPageModel>());
        }
        /// <summary>
        /// Chooses the SMS or TOTP layout from the current response and decides whether to show the
        /// alternative-method link. It runs from the constructor and again after a switch.
        /// </summary>
        void LoadPageContent()
        {
            // Missing Details cannot be shown, so the user is alerted and sent back to root. The
            // early return keeps LoadTextFromResources from reading the null Details.
            if (_mfaResponse.Details == null)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
                return;
            }

            // Only one of the two layouts is visible at a time. Any type other than SMS counts as
            // TOTP.
            if (_mfaResponse.Details.Type == MFATypeEnum.SMS)
            {
                VerifySMSLayout.IsVisible = true;
                VerifyTotpLayout.IsVisible = false;
            }
            else
            {
                VerifyTotpLayout.IsVisible = true;
                VerifySMSLayout.IsVisible = false;
            }

            // The switch link is offered only outside registration and only when both SMS and TOTP
            // are registered.
            if (!_mfaRegister && _mfaResponse.Details != null && _mfaResponse.Details.RegisteredMfaSms && _mfaResponse.Details.RegisteredMfaTotp)
            {
                AlternativeMethodLayout.IsVisible = true;
            }

            LoadTextFromResources();
        }
    }
}
