/*
 * Drives a four-digit PIN pad that either enrols a new PIN or unlocks a stored session. Each key
 * press goes through NumberCommand to EnterNumber, which appends the digit and repaints four mask
 * dots through UpdatePinCodeMask. On the fourth digit it acts according to _pinMode. CheckMode
 * runs on each appearance and picks Set when no PIN is stored, Authentication otherwise. Set moves
 * to Verify after the first entry and falls back to Set on a mismatch. Success stores the PIN or
 * re-establishes the session and leaves through Authenticated. Failure goes through FailedToLogin
 * or pops to the root page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Pages;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.PageModels
{
    public class PinPageModel : FreshMvvm.FreshBasePageModel
    {
        string pinTitle;
        string pinDescription;
        string pincode;
        string loggedInUser;
        bool isLoggingIn;
        /// <summary>
        /// Each dot is either "Transparent" (empty) or "#ccc" (filled). Together the four dots show
        /// how many digits have been typed.
        /// </summary>
        string pin1Color = "Transparent";
        string pin2Color = "Transparent";
        string pin3Color = "Transparent";
        string pin4Color = "Transparent";
        /// <summary>
        /// Current step of the PIN flow. CheckMode sets it and EnterNumber advances it.
        /// </summary>
        PinModeEnum _pinMode;
        ISettingsService _settingsService;
        ISecurityKeyService _securityService;
        IAuthenticationService _authenticationService;
        ISessionService _sessionService;
        /// <summary>
        /// Holds the first entry during Verify so the second entry can be compared with it. It is
        /// cleared on a mismatch.
        /// </summary>
        string _verifyPin = string.Empty;
        public PinPageModel()
        {
            this.PinTitle = " ";
            this.PinDescription = " ";
            this._settingsService = DependencyService.Get<ISettingsService>();
            this._securityService = DependencyService.Get<ISecurityKeyService>();
            this._authenticationService = DependencyService.Get<IAuthenticationService>();
            this._sessionService = DependencyService.Get<ISessionService>();
            // Reads the username synchronously from secure storage and shows it after passing it
            // through RaltaBex.CleanUsername.
            LoggedInUser = _securityService.GetAsync(SettingsEnum.Username).Result;
            LoggedInUser = RaltaBex.CleanUsername(LoggedInUser);
            // This guard repeats the one in EnterNumber, so presses after the fourth digit are
            // ignored.
            this.NumberCommand = new Command<string>(async key =>
            {
                if (Pincode == null || Pincode.Length < 4)
                {
                    await EnterNumber(key);
                }
            });
            // Cancel always closes the modal. In Authentication mode it also calls
            // RaltaBex.ClearTokens and returns to the root page. In Set or Verify mode only the
            // modal closes.
            this.CancelCommand = new Command(() =>
            {
                Application.Current.MainPage.Navigation.PopModalAsync();
                if (_pinMode == PinModeEnum.Authentication)
                {
                    RaltaBex.ClearTokens();
                    Application.Current.MainPage.Navigation.PopToRootAsync();
                }
            });
            // Drops the last digit, so "123" becomes "12", and the mask step for length 2 clears
            // the third dot. A null or empty Pincode does nothing.
            this.DeleteCommand = new Command(() =>
            {
                if (!string.IsNullOrEmpty(Pincode))
                {
                    Pincode = Pincode.Remove(Pincode.Length - 1, 1);
                    UpdatePinCodeMask();
                }
            });
        }
        #region EventMethods
        protected override void ViewIsDisappearing(object sender, EventArgs e)
        {
            base.ViewIsDisappearing(sender, e);

        }
        /// <summary>
        /// The mode is rechecked on every appearance, so a PIN stored during an earlier visit
        /// switches the page to Authentication the next time it appears.
        /// </summary>
        protected override void ViewIsAppearing(object sender, EventArgs e)
        {
            base.ViewIsAppearing(sender, e);
            CheckMode();
        }
        #endregion
        #region Methods

        /// <summary>
        /// Picks the starting mode from secure storage. No stored PIN (null or empty) means
        /// enrolment, with a title and description. Otherwise it means unlock, with a title only.
        /// </summary>
        private void CheckMode()
        {
            if (string.IsNullOrEmpty(_securityService.GetAsync(SettingsEnum.Pin).Result))
            {
                this.PinTitle = PinPageResources.SetAccountPinLabel;
                this.PinDescription = PinPageResources.SetAccountPinDescriptionMessages;
                this._pinMode = PinModeEnum.Set;
            }
            else
            {
                this.PinTitle = PinPageResources.EnterAccountPinLabel;
                this.PinDescription = string.Empty;
                this._pinMode = PinModeEnum.Authentication;
            }
        }
        /// <summary>
        /// Appends one key and acts once four digits are present. Appending to a null Pincode gives
        /// just the key, because string concatenation treats null as empty. In every mode Pincode
        /// is emptied at the end of the four-digit branch, so the next entry starts fresh.
        /// </summary>
        private async Task EnterNumber(string key)
        {
            if (Pincode == null || Pincode.Length < 4)
            {
                Pincode += key;
            }
            UpdatePinCodeMask();
            if (Pincode != null && Pincode.Length == 4)
            {

                switch (_pinMode)
                {
                    // First enrolment entry: keeps it in _verifyPin, asks for confirmation and
                    // clears the dots.
                    case PinModeEnum.Set:
                        this.PinTitle = PinPageResources.ConfirmAccountPinLabel;
                        this.PinDescription = PinPageResources.ConfirmAccountPinDescriptionMessages;
                        this._verifyPin = Pincode;
                        this._pinMode = PinModeEnum.Verify;
                        UpdatePinCodeMask(true);
                        break;
                    // Confirmation step. A mismatch restarts enrolment at Set. A match saves the
                    // PIN to secure storage, turns on the UsePin setting and leaves the page.
                    case PinModeEnum.Verify:
                        if (Pincode != this._verifyPin)
                        {
                            this._verifyPin = string.Empty;
                            this._pinMode = PinModeEnum.Set;
                            UpdatePinCodeMask(true);
                            await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(AlertMessages.MismatchPin, AlertTitles.Error, ButtonTexts.Ok);
                            this.PinTitle = PinPageResources.SetAccountPinLabel;
                            this.PinDescription = PinPageResources.SetAccountPinDescriptionMessages;
                        }
                        else
                        {
                            await _securityService.SetAsync(SettingsEnum.Pin, this.Pincode);
                            _settingsService.SetBool(SettingsEnum.UsePin, true);

                            await Authenticated(RaltaBex.PinPagePushMain);
                        }

                        break;
                    // Unlock step. A wrong PIN only shows an alert and lets the user retry. A
                    // correct PIN signs in again with the stored username and password.
                    case PinModeEnum.Authentication:
                        var pin = await _securityService.GetAsync(SettingsEnum.Pin);
                        if (Pincode != pin)
                        {
                            await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(AlertMessages.MismatchPin, AlertTitles.Error, ButtonTexts.Ok);
                        }
                        else
                        {
                            IsLoggingIn = true;
                            string username = await _securityService.GetAsync(SettingsEnum.Username);
                            string password = await _securityService.GetAsync(SettingsEnum.Password);

                            // The raw username is kept for SetServer and for the later session or
                            // login call. The cleaned form is used for the token checks.
                            var originalUsername = username;
                            RaltaBex.SetServer(username, false);
                            username = RaltaBex.CleanUsername(username);

                            // Version compares component by component, so a server at "3.10"
                            // counts as newer than "3.9", which a plain string comparison would
                            // get wrong. From 3.9 on, the stored token is validated and refreshed
                            // instead of calling LoginPage.Authenticate.
                            if (Version.Parse(RaltaBex.ElvaDexServer.Version) >= Version.Parse("3.9"))
                            {
                                try
                                {
                                    var token = _securityService.GetAsync(SettingsEnum.AccessToken).Result;
                                    var refreshToken = _securityService.GetAsync(SettingsEnum.RefreshToken).Result;
                                    var tokenType = _securityService.GetAsync(SettingsEnum.TokenType).Result;

                                    // Only a token the server reports as valid gets refreshed.
                                    // Both new tokens must be non-empty before the session is
                                    // stored.
                                    var tokenTest = await _authenticationService.ValidateAccessToken(token, username, tokenType);
                                    if (tokenTest != null && tokenTest.ValidToken)
                                    {
                                        var refreshTokenResp = await _authenticationService.RefreshToken(token, tokenType, refreshToken);
                                        if (refreshTokenResp != null && !string.IsNullOrEmpty(refreshTokenResp.RefreshToken) && !string.IsNullOrEmpty(refreshTokenResp.AccessToken))
                                        {
                                            await _sessionService.SetSessionAsync(refreshTokenResp, username, password, originalUsername);
                                            await Authenticated(RaltaBex.PinPagePushMain);
                                        }
                                        else await FailedToLogin();
                                    }
                                    else await FailedToLogin();
                                }
                                catch (Exception)
                                {
                                    // Any exception in the token path, including one from the
                                    // synchronous storage reads, ends in the same failure flow.
                                    await FailedToLogin();
                                }
                            }
                            else if ((await RaltaBex.LoginPage.Authenticate(username, password,
                                         null, zedUsername: originalUsername)).Item1)
                            {

                                // On older servers, Item1 of the tuple returned by
                                // LoginPage.Authenticate signals success.
                                await Authenticated(RaltaBex.PinPagePushMain);
                            }
                            else
                            {
                                // A failed login on an older server returns to the root page
                                // without an alert, unlike FailedToLogin.
                                IsLoggingIn = false;
                                await Application.Current.MainPage.Navigation.PopToRootAsync();
                            }
                        }

                        // The dots are cleared after every unlock attempt, whether the PIN was
                        // right or wrong.
                        UpdatePinCodeMask(true);
                        break;
                }

                Pincode = string.Empty;
            }
        }
        /// <summary>
        /// Closes the PIN modal and, only when pushMain is true, pushes a new MainPage onto the
        /// underlying navigation stack. Callers pass RaltaBex.PinPagePushMain.
        /// </summary>
        public async Task Authenticated(bool pushMain)
        {
            await Application.Current.MainPage.Navigation.PopModalAsync();
            if (pushMain)
            {
                await Application.Current.MainPage.Navigation.PushAsync(new MainPage());
            }
        }

        /// <summary>
        /// Returns true only when the search field configuration loads and is not null; it is also
        /// cached on RaltaBex. Any exception counts as false.
        /// </summary>
        async Task<bool> TestToken()
        {
            var pService = DependencyService.Get<IPropertiesService>();

            try
            {
                StudySearchFieldConfiguration _search = await pService.GetStudySearchFieldConfiguration();
                if (_search != null)
                {
                    RaltaBex.StudySearchFieldConfiguration = _search;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
        /// <summary>
        /// Repaints the four dots. With reset true, all dots go transparent and the length switch
        /// is skipped. Otherwise only the dots next to the current length change: typing fills the
        /// dot at that length and deleting clears the dot after it. For example, going from 3
        /// digits to 2 hits case 2, which refills dot 2 and clears dots 3 and 4.
        /// </summary>
        void UpdatePinCodeMask(bool reset = false)
        {
            if (reset)
            {
                Pin1Color = "Transparent";
                Pin2Color = "Transparent";
                Pin3Color = "Transparent";
                Pin4Color = "Transparent";
            }
            if (Pincode != null)
            {
                if (!reset)
                {
                    switch (Pincode.Length)
                    {
                        case 0:
                            Pin1Color = "Transparent";
                            break;
                        case 1:
                            Pin1Color = "#ccc";
                            Pin2Color = "Transparent";
                            break;
                        case 2:
                            Pin2Color = "#ccc";
                            Pin3Color = "Transparent";
                            Pin4Color = "Transparent";
                            break;
                        case 3:
                            Pin3Color = "#ccc";
                            Pin4Color = "Transparent";
                            break;
                        case 4:
                            Pin4Color = "#ccc";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the alert and clears the busy flag. It then closes the PIN modal and only
        /// afterwards returns the underlying page stack to its root.
        /// </summary>
        async Task FailedToLogin()
        {
            await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoginTryAgain, AlertTitles.Error, ButtonTexts.Ok);
            this.IsLoggingIn = false;
            await Application.Current.MainPage.Navigation.PopModalAsync();
            await Application.Current.MainPage.Navigation.PopToRootAsync();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Every property setter below ignores ordinally equal values, so bindings are notified
        /// only on a real change.
        /// </summary>
        public string PinTitle
        {
            get => pinTitle;
            set
            {
                if (string.Equals(pinTitle, value, StringComparison.Ordinal))
                    return;

                pinTitle = value;
                RaisePropertyChanged(nameof(PinTitle));
            }
        }
        public string PinDescription
        {
            get => pinDescription;
            set
            {
                if (string.Equals(pinDescription, value, StringComparison.Ordinal))
                    return;

                pinDescription = value;
                RaisePropertyChanged(nameof(PinDescription));
            }
        }
        /// <summary>
        /// Digits typed so far, from zero to four characters. The mask dots follow its length.
        /// </summary>
        public string Pincode
        {
            get => pincode;
            set
            {
                if (string.Equals(pincode, value, StringComparison.Ordinal))
                    return;

                pincode = value;
                RaisePropertyChanged(nameof(Pincode));
            }
        }
        public string LoggedInUser
        {
            get => loggedInUser;
            set
            {
                if (string.Equals(loggedInUser, value, StringComparison.Ordinal))
                    return;

                loggedInUser = value;
                RaisePropertyChanged(nameof(LoggedInUser));
            }
        }
        /// <summary>
        /// Busy flag. It is set when a correct PIN starts a sign-in and cleared only on the failure
        /// paths.
        /// </summary>
        public bool IsLoggingIn
        {
            get => isLoggingIn;
            set
            {
                if (isLoggingIn == value)
                    return;

                isLoggingIn = value;
                RaisePropertyChanged(nameof(IsLoggingIn));
            }
        }
        public string Pin1Color
        {
            get => this.pin1Color;
            set
            {
                if (string.Equals(pin1Color, value, StringComparison.Ordinal))
                    return;

                pin1Color = value;
                RaisePropertyChanged(nameof(Pin1Color));
            }
        }
        public string Pin2Color
        {
            get => this.pin2Color;
            set
            {
                if (string.Equals(pin2Color, value, StringComparison.Ordinal))
                    return;

                pin2Color = value;
                RaisePropertyChanged(nameof(Pin2Color));
            }
        }
        public string Pin3Color
        {
            get => this.pin3Color;
            set
            {
                if (string.Equals(pin3Color, value, StringComparison.Ordinal))
                    return;

                pin3Color = value;
                RaisePropertyChanged(nameof(Pin3Color));
            }
        }
        public string Pin4Color
        {
            get => this.pin4Color;
            set
            {
                if (string.Equals(pin4Color, value, StringComparison.Ordinal))
                    return;

                pin4Color = value;
                RaisePropertyChanged(nameof(Pin4Color));
            }
        }
        #endregion
        #region Commands

        ICommand numberCommand;
        ICommand cancelCommand;
        ICommand deleteCommand;
        /// <summary>
        /// Each command is assigned once in the constructor. The protected setters raise a change
        /// notification only when the instance differs.
        /// </summary>
        public ICommand NumberCommand
        {
            get => numberCommand;
            protected set
            {
                if (Equals(numberCommand, value))
                    return;

                numberCommand = value;

                RaisePropertyChanged(nameof(NumberCommand));
            }
        }
        public ICommand CancelCommand
        {
            get => cancelCommand;
            protected set
            {
                if (Equals(cancelCommand, value))
                    return;

                cancelCommand = value;

                RaisePropertyChanged(nameof(CancelCommand));
            }
        }
        public ICommand DeleteCommand
        {
            get => deleteCommand;
            protected set
            {
                if (Equals(deleteCommand, value))
                    return;

                deleteCommand = value;

                RaisePropertyChanged(nameof(DeleteCommand));
            }
        }
        #endregion
    }
}
