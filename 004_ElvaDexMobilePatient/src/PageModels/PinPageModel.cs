/*
 * Drives a four-digit PIN screen: digits arrive through NumberCommand, build up in Pincode, and
 * are mirrored into four dot colour properties by UpdatePinCodeMask. A mode field decides what a
 * complete PIN does. With no stored PIN the page asks for one (Set), asks again (Verify) and
 * stores it once both entries match. With a stored PIN it compares the entry (Authentication),
 * then signs in again with stored credentials, either by validating and refreshing saved tokens
 * when MFA is enabled or by a username and password login. CheckMode picks the starting mode each
 * time the view appears; success pops the modal, and failures show alerts and unwind navigation.
 */
using Acr.UserDialogs;
using FreshMvvm;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Pages;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.PageModels
{
    public class PinPageModel : FreshBasePageModel
    {
        /// <summary>
        /// Bound colours for the four PIN dots: "Transparent" shows an empty slot and
        /// UpdatePinCodeMask uses "#ccc" for a filled one.
        /// </summary>
        private string _pin1Color = "Transparent";
        private string _pin2Color = "Transparent";
        private string _pin3Color = "Transparent";
        private string _pin4Color = "Transparent";
        /// <summary>
        /// Current step of the flow. CheckMode resets it when the view appears; EnterNumber moves
        /// it from Set to Verify, and back to Set on a mismatch.
        /// </summary>
        private PinModeEnum _pinMode = PinModeEnum.Set;
        /// <summary>
        /// First PIN entry, kept during Verify so the second entry can be compared with it; cleared
        /// when they differ.
        /// </summary>
        private string _verifyPin = string.Empty;
        /// <summary>
        /// The four services are resolved once in the constructor through DependencyService.
        /// </summary>
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private IAuthenticationService _authenticationService;
        private ISessionService _sessionService;
        
        private string _pinTitle;
        /// <summary>
        /// Each bound property's setter returns early on an equal value (ordinal for strings), so
        /// repeated assignments raise no PropertyChanged.
        /// </summary>
        public string PinTitle
        {
            get => _pinTitle;
            set
            {
                if (string.Equals(_pinTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pinTitle = value;
                RaisePropertyChanged(nameof(PinTitle));
            }
        }

        private string _pinDescription;
        public string PinDescription
        {
            get => _pinDescription;
            set
            {
                if (string.Equals(_pinDescription, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pinDescription = value;
                RaisePropertyChanged(nameof(PinDescription));
            }
        }

        private string _pincode;
        /// <summary>
        /// Digits typed so far; it starts null and becomes the first key on the first append,
        /// because null + "5" is "5" in C#. It is reset to empty after every fourth digit.
        /// </summary>
        public string Pincode
        {
            get => _pincode;
            set
            {
                if (string.Equals(_pincode, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pincode = value;
                RaisePropertyChanged(nameof(Pincode));
            }
        }

        private string _loggedInUser;
        public string LoggedInUser
        {
            get => _loggedInUser;
            set
            {
                if (string.Equals(_loggedInUser, value, StringComparison.Ordinal))
                {
                    return;
                }

                _loggedInUser = value;
                RaisePropertyChanged(nameof(LoggedInUser));
            }
        }

        private bool _isLoggingIn;
        /// <summary>
        /// Becomes true once a correct PIN starts the stored-credential login; it is set back to
        /// false on a failed non-MFA login and in FailedToLogin.
        /// </summary>
        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set
            {
                if (_isLoggingIn == value)
                {
                    return;
                }

                _isLoggingIn = value;
                RaisePropertyChanged(nameof(IsLoggingIn));
            }
        }

        public string Pin1Color
        {
            get => _pin1Color;
            set
            {
                if (string.Equals(_pin1Color, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pin1Color = value;
                RaisePropertyChanged(nameof(Pin1Color));
            }
        }

        public string Pin2Color
        {
            get => _pin2Color;
            set
            {
                if (string.Equals(_pin2Color, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pin2Color = value;
                RaisePropertyChanged(nameof(Pin2Color));
            }
        }

        public string Pin3Color
        {
            get => _pin3Color;
            set
            {
                if (string.Equals(_pin3Color, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pin3Color = value;
                RaisePropertyChanged(nameof(Pin3Color));
            }
        }

        public string Pin4Color
        {
            get => _pin4Color;
            set
            {
                if (string.Equals(_pin4Color, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pin4Color = value;
                RaisePropertyChanged(nameof(Pin4Color));
            }
        }

        private ICommand _numberCommand;
        /// <summary>
        /// Commands have protected setters and are assigned once, in the constructor.
        /// </summary>
        public ICommand NumberCommand
        {
            get => _numberCommand;
            protected set
            {
                if (Equals(_numberCommand, value))
                {
                    return;
                }

                _numberCommand = value;
                RaisePropertyChanged(nameof(NumberCommand));
            }
        }

        private ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            protected set
            {
                if (Equals(_cancelCommand, value))
                {
                    return;
                }

                _cancelCommand = value;
                RaisePropertyChanged(nameof(CancelCommand));
            }
        }

        private ICommand _deleteCommand;
        public ICommand DeleteCommand
        {
            get => _deleteCommand;
            protected set
            {
                if (Equals(_deleteCommand, value))
                {
                    return;
                }

                _deleteCommand = value;
                RaisePropertyChanged(nameof(DeleteCommand));
            }
        }

        /// <summary>
        /// Reads the stored username synchronously by waiting on the task's Result before any
        /// command can run.
        /// </summary>
        public PinPageModel()
        {
            PinTitle = string.Empty;
            PinDescription = string.Empty;

            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _sessionService = DependencyService.Get<ISessionService>();

            LoggedInUser = _securityService.GetAsync(SettingsEnum.Username).Result;

            // Keys after the fourth digit are ignored here, and EnterNumber repeats the same
            // length check.
            NumberCommand = new Command<string>(async (key) =>
            {
                if (Pincode == null || Pincode.Length < 4)
                {
                    await EnterNumber(key);
                }
            });

            // Closes the PIN modal. In Authentication mode it also clears tokens and pushes
            // LoginPage, so leaving without a PIN means signing in again; in Set or Verify mode it
            // only closes.
            CancelCommand = new Command(() =>
            {
                Application.Current.MainPage.Navigation.PopModalAsync();
                if (_pinMode == PinModeEnum.Authentication)
                {
                    RaltaBex.ClearTokens();
                    Application.Current.MainPage.Navigation.PushAsync(new LoginPage());
                }
            });

            // Drops the last digit and refreshes the dots; for example, "123" becomes "12", and
            // case 2 of the mask turns dot 3 back to transparent.
            DeleteCommand = new Command(() =>
            {
                if (!string.IsNullOrEmpty(Pincode))
                {
                    Pincode = Pincode.Remove(Pincode.Length - 1, 1);
                    UpdatePinCodeMask();
                }
            });
        }

        protected override void ViewIsDisappearing(object sender, System.EventArgs e)
        {
            base.ViewIsDisappearing(sender, e);
        }

        /// <summary>
        /// The mode is rechecked on every appearance, so it reflects whether a PIN is stored at
        /// that moment.
        /// </summary>
        protected override void ViewIsAppearing(object sender, EventArgs e)
        {
            base.ViewIsAppearing(sender, e);
            CheckMode();
        }

        private void CheckMode()
        {
            // Fetches the stored PIN on a pool thread and waits for it; null or empty means no PIN
            // has been set yet.
            string pinStored = System.Threading.Tasks.Task.Run(() => _securityService.GetAsync(SettingsEnum.Pin)).Result;

            if (string.IsNullOrEmpty(pinStored))
            {
                PinTitle = PinPageModalResources.SetAccountPinLabel;
                PinDescription = PinPageModalResources.SetAccountPinDescriptionMessage;
                _pinMode = PinModeEnum.Set;
                return;
            }

            PinTitle = PinPageModalResources.EnterAccountPinLabel;
            PinDescription = string.Empty;
            _pinMode = PinModeEnum.Authentication;
        }
     
        /// <summary>
        /// Appends one key, updates the dots, and only when the fourth digit arrives acts on the
        /// current mode; Pincode is emptied at the end of every four-digit pass whatever the
        /// outcome.
        /// </summary>
        private async System.Threading.Tasks.Task EnterNumber(string key)
        {
            if (Pincode == null || Pincode.Length < 4)
            {
                Pincode += key;
            }

            UpdatePinCodeMask();

            if (Pincode != null && Pincode.Length == 4)
            {
                string currentPin;
                switch (_pinMode)
                {
                    // The first entry is kept in _verifyPin, and the dots are blanked for the
                    // confirming entry.
                    case PinModeEnum.Set:
                        PinTitle = PinPageModalResources.ConfirmAccountPinLabel;
                        PinDescription = PinPageModalResources.ConfirmAccountPinMessage;
                        _verifyPin = Pincode;
                        _pinMode = PinModeEnum.Verify;
                        UpdatePinCodeMask(true);
                        break;
                    case PinModeEnum.Verify:
                        // A mismatch returns to Set with an alert; a match stores the PIN, sets
                        // the UsePin flag and completes through Authenticated.
                        if (Pincode != _verifyPin)
                        {
                            _verifyPin = string.Empty;
                            _pinMode = PinModeEnum.Set;
                            UpdatePinCodeMask(true);
                            await UserDialogs.Instance.AlertAsync(AlertMessages.MismatchPin, AlertTitles.Error, ButtonTexts.Ok);
                            PinTitle = PinPageModalResources.SetAccountPinLabel;
                            PinDescription = PinPageModalResources.SetAccountPinDescriptionMessage;
                        }
                        else
                        {
                            await _securityService.SetAsync(SettingsEnum.Pin, Pincode);
                            _settingsService.SetBool(SettingsEnum.UsePin, true);
                            // RaltaBex.PinPagePushMain decides whether MainPage is pushed after
                            // the modal closes.
                            await Authenticated(RaltaBex.PinPagePushMain);
                        }
                        break;
                    case PinModeEnum.Authentication:
                        currentPin = await _securityService.GetAsync(SettingsEnum.Pin);
                        // A wrong PIN only alerts; the mode stays Authentication so the user can
                        // retry.
                        if ((Pincode != currentPin))
                        {
                            await UserDialogs.Instance.AlertAsync(AlertMessages.MismatchPin, AlertTitles.Error, ButtonTexts.Ok);
                        }
                        else
                        {
                            IsLoggingIn = true;
                            string username = await _securityService.GetAsync(SettingsEnum.Username);
                            string password = await _securityService.GetAsync(SettingsEnum.Password);
                            int? userId = _settingsService.GetInt(SettingsEnum.UserId);

                            // Any exception from either login path ends in FailedToLogin.
                            try
                            {
                                // MFA path: the saved access token must validate, and its refresh
                                // must return both a new access token and a new refresh token
                                // before the session is stored.
                                if (RaltaBex.EnvironmentValues.EnableMFA)
                                {
                                    string token = _securityService.GetAsync(SettingsEnum.AccessToken).Result;
                                    string refreshToken = _securityService.GetAsync(SettingsEnum.RefreshToken).Result;
                                    string tokenType = _securityService.GetAsync(SettingsEnum.TokenType).Result;

                                    var isTokenValid = await _authenticationService.ValidateAccessToken(token, userId, tokenType);
                                    if (isTokenValid != null && isTokenValid.ValidToken)
                                    {
                                        var verificationResult = await _authenticationService.RefreshToken(token, tokenType, refreshToken);
                                        if (verificationResult != null && !string.IsNullOrEmpty(verificationResult.RefreshToken) && !string.IsNullOrEmpty(verificationResult.AccessToken))
                                        {
                                            await _sessionService.SetSessionAsync(verificationResult, username, password, userId.Value);
                                            await Authenticated(RaltaBex.PinPagePushMain);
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
                                    // Non-MFA path logs in again with the saved username and
                                    // password; on failure it returns to the root without the
                                    // FailedToLogin alert.
                                    bool result = await RaltaBex.LoginPage.Authenticate(username, password, false);
                                    if (result)
                                    {
                                        await Authenticated(RaltaBex.PinPagePushMain);
                                    }
                                    else
                                    {
                                        IsLoggingIn = false;
                                        await Application.Current.MainPage.Navigation.PopToRootAsync();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                await FailedToLogin();
                            }
                        }
                        // The dots are cleared after every authentication attempt, whether it
                        // succeeded or failed.
                        UpdatePinCodeMask(true);
                        break;
                }

                Pincode = string.Empty;
            }
        }

        /// <summary>
        /// Pops the PIN modal without animation, then pushes MainPage only when pushMain is true.
        /// </summary>
        private async System.Threading.Tasks.Task Authenticated(bool pushMain)
        {
            await Application.Current.MainPage.Navigation.PopModalAsync(false);
            if (pushMain)
            {
                await Application.Current.MainPage.Navigation.PushAsync(new MainPage());
            }
        }

        /// <summary>
        /// With reset, all four dots are blanked and the length switch is skipped. Otherwise each
        /// case fills the newest dot and blanks the ones after it, so typing and deleting are both
        /// covered: length 3 fills dot 3 and blanks dot 4. Length 0 blanks only dot 1, which is all
        /// that deleting from length 1 needs.
        /// </summary>
        private void UpdatePinCodeMask(bool reset = false)
        {
            if (reset)
            {
                Pin1Color = "Transparent";
                Pin2Color = "Transparent";
                Pin3Color = "Transparent";
                Pin4Color = "Transparent";
            }

            if (Pincode != null && !reset)
            {
                switch (Pincode.Length)
                {
                    case 0:
                        {
                            Pin1Color = "Transparent";
                            break;
                        }
                    case 1:
                        {
                            Pin1Color = "#ccc";
                            Pin2Color = "Transparent";
                            break;
                        }
                    case 2:
                        {
                            Pin2Color = "#ccc";
                            Pin3Color = "Transparent";
                            Pin4Color = "Transparent";
                            break;
                        }
                    case 3:
                        {
                            Pin3Color = "#ccc";
                            Pin4Color = "Transparent";
                            break;
                        }
                    case 4:
                        {
                            Pin4Color = "#ccc";
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Alerts, clears IsLoggingIn, then closes the modal and returns the navigation stack to
        /// its root.
        /// </summary>
        private async System.Threading.Tasks.Task FailedToLogin()
        {
            await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);

            IsLoggingIn = false;

            await Application.Current.MainPage.Navigation.PopModalAsync();
            await Application.Current.MainPage.Navigation.PopToRootAsync();
        }
    }
}
