/*
 * Runs the multi-factor step of sign-in or MFA registration. It shows an SMS or TOTP code form
 * built from an MfaResponse, sends the typed code for verification and, on success, stores the
 * session and moves on. _mfaResponse is state shared by every handler: resend and method switch
 * replace it, and verify reads its Sid, CodeChallenge and Type. LoadPageContent chooses the
 * visible layout and then fills in the texts through LoadTextFromResources. After a successful
 * verify, Authenticated either opens MainPage or, on a first launch with neither fingerprint nor
 * PIN set, offers one of them.
 */
using Acr.UserDialogs;
using FreshMvvm;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Extensions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.PageModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;


namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class MfaVerifyPage : ContentPage
    {
        private IAuthenticationService _authenticationService;
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private ISessionService _sessionService;

        /// <summary>
        /// Seconds the resend link stays disabled after a tap; OnResendLink_TappedAsync counts down
        /// from this value.
        /// </summary>
        private int _sendInterval = 30;

        private int _userId;

        private string _username;
        /// <summary>
        /// Kept in memory because sign-in resend calls Authenticate again with it, and VerifyMfa
        /// and SetSessionAsync also receive it.
        /// </summary>
        private string _password;
        /// <summary>
        /// False selects the sign-in flow. The seven-argument constructor sets it only after the
        /// chained constructor has already run LoadPageContent.
        /// </summary>
        private bool _mfaRegister = false;
        private string _teleCode;
        private string _mobileNumber;
        private MfaResponse _mfaResponse;

        public MfaVerifyPage(MfaResponse mfaResponse, int userId, string username, string password)
        {
            InitializeComponent();

            _sessionService = DependencyService.Get<ISessionService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();

            _mfaResponse = mfaResponse;
            _userId = userId;
            _username = username;
            _password = password;

            // Needs _mfaResponse to be assigned first, since it reads Details at once.
            LoadPageContent();
        }

        public MfaVerifyPage(MfaResponse mfaResponse, int userId, string username, string password, bool mfaRegister, string teleCode, string mobileNumber)
            : this(mfaResponse, userId, username, password)
        {
            _mfaRegister = mfaRegister;
            _teleCode = teleCode;
            _mobileNumber = mobileNumber;
            // The switch link is for sign-in only, and LoadPageContent may have shown it before
            // the flag was set.
            if (_mfaRegister)
                AlternativeMethodLayout.IsVisible = false;
        }

        private void LoadTextFromResources()
        {
            try
            {
                lblVerifyAccess.FormattedText = LabelMessages.VerifyAccess;
                if (_mfaResponse.Details.Type == MFATypeEnum.TOTP)
                {
                    lblEnterTotp.Text = LabelMessages.EnterTotp;
                }
                else
                {
                    // CodeLength and ValidPeriod are nullable, so a missing value falls back to 6
                    // digits or 10 minutes. ValidPeriod uses integer division: 300 gives 5 and 90
                    // gives 1.
                    lblOtpSendTo.Text = string.Format(LabelMessages.EnterOtp, _mfaResponse.Details.CodeLength ?? 6);
                    lblMobile.Text = _mfaResponse.Details.PhoneNumber;
                    lblOtpExpire.FormattedText = string.Format(LabelMessages.OtpExpireAfter, (_mfaResponse.Details.ValidPeriod / 60) ?? 10);
                    spanResendConfirm.Text = LabelMessages.NotReceiveCode;
                    spanResend.Text = LabelMessages.Resend;
                }
                // The text is set only when the link is visible. Its visibility is decided in
                // LoadPageContent before this method runs.
                if(AlternativeMethodLayout.IsVisible)
                {
                    spanAlternativeMethod.Text = LabelMessages.UseAlternativeMethod;
                }
                btnVerify.Text = ButtonTexts.Verify;
                otpValue.Placeholder = LabelMessages.EnterCode;
            }
            catch (Exception)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
        }

        private async void OnResendLink_TappedAsync(object sender, EventArgs e)
        {
            try
            {
                // A local copy captured by the timer closure, so each tap starts a fresh countdown
                // from 30.
                int countdown = _sendInterval;
                Device.BeginInvokeOnMainThread(() =>
                {
                    spanResend.TextDecorations = TextDecorations.None;
                    spanResend.TextColor = Color.Gray;
                    // The handler is detached during the countdown so further taps do nothing. The
                    // timer re-attaches it once the count reaches zero.
                    resendTapped.Tapped -= OnResendLink_TappedAsync;
                    // Fires every second. With 30, the ticks show "29s" down to "0s", and the 31st
                    // tick restores the link and returns false to stop the timer.
                    Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                    {
                        if (countdown == 0)
                        {
                            resendTapped.Tapped += OnResendLink_TappedAsync;
                            spanResend.Text = LabelMessages.Resend;
                            spanResend.TextColor = Color.FromHex("#3498db");
                            return false;
                        }
                        spanResend.Text = $"{--countdown}s";
                        return true;
                    });
                });
                // Registration asks for a new code with the current CodeChallenge. Sign-in gets
                // one by authenticating again. In both cases the new response replaces
                // _mfaResponse, so the next verify uses its Sid.
                if(_mfaRegister)
                {
                    _mfaResponse = await _authenticationService.RegisterMFA(_userId, _username, _teleCode, _mobileNumber, _mfaResponse.Details.CodeChallenge);
                }
                else
                {
                    AuthenticationResponse authResponse = await _authenticationService.Authenticate(_username, _password);
                    _mfaResponse = authResponse.MfaResponse;
                }

                await UserDialogs.Instance.AlertAsync(AlertMessages.OtpSent, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (HttpException hex)
            {
                await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (Exception)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
        }

        private async void btnVerify_ClickedAsync(object sender, EventArgs e)
        {
            // An empty code is rejected before any request, and the button stays enabled.
            if (String.IsNullOrEmpty(otpValue.Text))
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.EnterOtp, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                return;
            }
            // Disables and fades the button so the code cannot be sent twice. No path re-enables
            // it, because success navigates forward and every failure pops to the root page.
            Device.BeginInvokeOnMainThread(async () =>
            {
                loadingIndicator.IsVisible = true;
                btnVerify.IsEnabled = false;
                btnVerify.Opacity = 0.7;
                await btnVerify.FadeTo(0, 250);
            });

            try
            {
                // One call serves both flows; the register-only values (_teleCode, _mobileNumber)
                // are null in sign-in mode.
                AccessTokenResponse accessTokenResponse = await _authenticationService.VerifyMfa(_userId, _mfaResponse.Details.Sid, otpValue.Text, _password, _teleCode, _mobileNumber, _mfaResponse.Details.CodeChallenge, _username, _mfaResponse.Details.Type);
                // A null token response is refused as any other failure is, back to the root page.
                if (accessTokenResponse != null)
                {
                    // The session is stored before Authenticated, so it is already in place when
                    // MainPage or the PIN page opens.
                    await _sessionService.SetSessionAsync(accessTokenResponse, _username, _password, _userId);
                    await Authenticated();
                }
                else
                {
                    UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopToRootAsync();
                    });
                }
            }
            catch (HttpException hex)
            {
                await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
            catch (Exception)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
        }

        private async void OnAlternativeMethodLink_TappedAsync(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    spanAlternativeMethod.TextColor = Color.Gray;
                });
                // Toggles the method. SMS becomes TOTP, and any other type becomes SMS.
                MFATypeEnum verifyMfaType = _mfaResponse.Details.Type == MFATypeEnum.SMS ? MFATypeEnum.TOTP : MFATypeEnum.SMS;
                var mfaResponse = await _authenticationService.SwitchMFA(_userId, _mfaResponse.Details.Sid, _username, _mfaResponse.Details.CodeChallenge, _mfaResponse.Details.Type, verifyMfaType);
                // A response without Details is ignored, leaving the current method in place with
                // the link left gray.
                if(mfaResponse != null && mfaResponse.Details != null)
                {
                    _mfaResponse = mfaResponse;
                    // The phone number is kept only for SMS; for TOTP it is cleared so VerifyMfa
                    // receives null.
                    _mobileNumber = _mfaResponse.Details.Type == MFATypeEnum.SMS ? _mfaResponse.Details.PhoneNumber : null;
                    // Re-runs layout and text setup for the new method.
                    LoadPageContent();
                }
            }
            catch (HttpException hex)
            {
                await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            catch (Exception)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
            }
        }

        private async Task Authenticated()
        {
            var useFingerprint = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            var usePinCode = _settingsService.GetBool(SettingsEnum.UsePin);
            var hasLaunchBefore = _settingsService.GetBool(SettingsEnum.HasLaunchedBefore);
            // Counts as a first launch only when all three flags are false. The stored PIN is then
            // cleared before the prompt.
            if (!useFingerprint && !usePinCode && !hasLaunchBefore)
            {
                await _securityService.SetAsync(SettingsEnum.Pin, string.Empty);
                await PromptLoginMethod();
                // Set only after the prompt and its navigation have completed, so an exception
                // during the prompt leaves the flag unset.
                _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, true);
            }
            else
            {
                // Any earlier launch or existing fingerprint or PIN setting goes straight to
                // MainPage.
                await Navigation.PushAsync(new MainPage());
            }
        }

        private async Task PromptLoginMethod()
        {
            if (await RaltaBex.FingerprintHardwareDetected())
            {
                // The label and the action sheet title depend on the platform: Touch ID on iOS,
                // fingerprint elsewhere.
                var biometricLabel = Device.RuntimePlatform == "iOS" ? LoginPageResources.TouchIdLabel : LoginPageResources.FingerprintLabel;
                var useBiometricLabel = string.Format(LoginPageResources.UseLabel, biometricLabel);
                // The cancel button is "No" and there is no destructive button. The result is
                // matched by its text against the two labels below.
                var action = await DisplayActionSheet(string.Format(AlertTitles.UseFingerprintLogin, biometricLabel), ButtonTexts.No, null, useBiometricLabel, LoginPageResources.UsePinLabel);

                // Any other result, including "No", opens MainPage without setting a login method.
                if (action.Equals(useBiometricLabel))
                    await LoginWithFingerprint();
                else if (action.Equals(LoginPageResources.UsePinLabel))
                    await LoginWithPin();
                else
                    await Navigation.PushAsync(new MainPage());
            }
            else
            {
                // Without fingerprint hardware, the same title is formatted with "PIN" and asked
                // as a yes/no question.
                if (await DisplayAlert(string.Format(AlertTitles.UseFingerprintLogin, "PIN"), null, ButtonTexts.Yes,
                        ButtonTexts.No))
                {
                    await LoginWithPin();
                }
                else
                {
                    await Navigation.PushAsync(new MainPage());
                }
            }
        }

        private async Task LoginWithFingerprint()
        {
            try
            {
                // Missing resource strings fall back to empty text.
                var request = new AuthenticationRequestConfiguration(SettingsPageResources.UseBiometricsLabel ?? "", AlertMessages.VerifyToContinue ?? "");
                var result = await CrossFingerprint.Current.AuthenticateAsync(request);
                // The setting is stored only on a successful scan. A failed, cancelled or broken
                // scan goes on to MainPage without it, as "No" does.
                if (result.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    RaltaBex.PromptLoginOnResume = false;
                }
            }
            catch (Exception)
            {
            }
            // Reached on every path, whether the scan succeeded, failed or threw.
            await Navigation.PushAsync(new MainPage());
        }

        private async Task LoginWithPin()
        {
            // Set before the modal push, so it is already true when the PIN page model is resolved
            // and shown.
            RaltaBex.PinPagePushMain = true;
            await Navigation.PushModalAsync(FreshPageModelResolver.ResolvePageModel<PinPageModel>());
        }

        private void LoadPageContent()
        {
            // Without Details neither layout can be chosen, so the error alert and pop to root
            // happen here.
            if(_mfaResponse.Details == null)
            {
                UserDialogs.Instance.Alert(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopToRootAsync();
                });
                return;
            }
            // Any type other than SMS is shown with the TOTP layout.
            if(_mfaResponse.Details.Type == MFATypeEnum.SMS)
            {
                VerifySMSLayout.IsVisible = true;
                VerifyTotpLayout.IsVisible = false;
            }
            else
            {
                VerifyTotpLayout.IsVisible = true;
                VerifySMSLayout.IsVisible = false;
            }
            // The switch link is shown only in sign-in mode and only when the user has both SMS
            // and TOTP registered. This method never hides it again once shown.
            if(!_mfaRegister && _mfaResponse.Details != null && _mfaResponse.Details.RegisteredMfaSms && _mfaResponse.Details.RegisteredMfaTotp)
            {
                AlternativeMethodLayout.IsVisible = true;
            }
            LoadTextFromResources();
        }
    }
}
