/*
 * Enrols a user in multi-factor authentication by SMS or by authenticator app (TOTP). The
 * constructor stores the caller's user id, credentials and code challenge. It then shows one of
 * three layouts: phone entry, a masked existing number with help text, or TOTP instructions. It
 * also fills the country picker from the authentication service. Tapping Next checks the phone
 * fields only when SMS is chosen and no number exists yet, then calls RegisterMFA and opens either
 * the info page or the verify page. The button is disabled and faded while the call runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Acr.UserDialogs;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using static Acr.UserDialogs.UserDialogs;
using Xamarin.Essentials;
using System.Text.RegularExpressions;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MfaRegisterPage : ContentPage
    {
        #region Private Variables

        private IAuthenticationService _authenticationService;
        private string _username;
        private int _userId;
        private string _password;
        /// <summary>
        /// Country list from the authentication service; the picker shows it as formatted strings.
        /// </summary>
        private System.Collections.Generic.List<Country> _countries;
        private string _existPhoneNumber;
        private string _existTelephoneCode;
        /// <summary>
        /// Passed unchanged to RegisterMFA.
        /// </summary>
        private string _codeChallenge;
        private MFATypeEnum _type;

        #endregion

        #region Constructor

        public MfaRegisterPage(int userId, string username, string password, string existPhoneNumber, string codeChallenge, string existTelephoneCode = null, MFATypeEnum? type = MFATypeEnum.SMS)
        {
            InitializeComponent();

            _authenticationService = Xamarin.Forms.DependencyService.Get<IAuthenticationService>();
            _username = username;
            _password = password;
            _userId = userId;
            _codeChallenge = codeChallenge;
            // Callers must not pass an explicit null here, because reading Value on a null
            // nullable throws; omitting the argument gives SMS.
            _type = type.Value;

            btnNext.Clicked += btnNext_ClickedAsync;

            _existPhoneNumber = existPhoneNumber;
            _existTelephoneCode = existTelephoneCode;

            if (_type == MFATypeEnum.SMS)
            {
                layoutMobileNumberInfo.IsVisible = true;

                layoutCountry.IsVisible = true;
                layoutMobile.IsVisible = true;

                // A number already on record replaces the country and mobile inputs with the
                // masked number and the change-number help.
                if (!string.IsNullOrEmpty(existPhoneNumber))
                {
                    layoutCountry.IsVisible = false;
                    layoutMobile.IsVisible = false;
                    layoutChangeNumberHelp.IsVisible = true;
                }

            }
            else
            {
                layoutTotp.IsVisible = true;
            }
            // This must run after _type and _existPhoneNumber are set, because it branches on
            // both.
            LoadTextFromResources();

            _countries = _authenticationService.GetCountries();

            if (_countries != null && _countries.Count > 0)
            {
                // Each entry reads like "+61  Australia", with two spaces between the code and the
                // name.
                picker.ItemsSource = _countries.Select(x => "+" + x.TelephoneCode + "  " + x.Name).ToList();
            }
        }

        #endregion

        #region Private Methods

        private void LoadTextFromResources()
        {
            lblAddPhoneNumber.FormattedText = LabelMessages.AddPhoneNumber;


            if (_type == MFATypeEnum.SMS)
            {
                lblMfaRegister.Text = string.Format(LabelMessages.MfaRegisterMessage, RaltaBex.ApplicationName);

                lblCountryCode.FormattedText = LabelMessages.Country;

                lblMobile.FormattedText = LabelMessages.MobileNumber;

                if (!string.IsNullOrEmpty(_existPhoneNumber))
                {
                    lblAddPhoneNumber.FormattedText = LabelMessages.TwoFA;
                    lblMfaRegister.Text = string.Format(LabelMessages.MfaRegisterMessageWithNumber, RaltaBex.ApplicationName);
                    lblMaskedNumber.Text = MaskPhoneNumber(_existPhoneNumber);
                    help_link.Text = RaltaBex.EnvironmentValues.HelpCentreUrl;
                    lblChangeNumber.Text = LabelMessages.MfaChangeNumber;
                    lblForHelp.Text = LabelMessages.ForHelp;
                }
            }
            else
            {
                lblTotpRegister.FormattedText = string.Format(LabelMessages.MfaRegisterTotpMessage, RaltaBex.ApplicationName);
            }

            btnNext.Text = ButtonTexts.Next;
        }

        private async void btnNext_ClickedAsync(object sender, EventArgs e)
        {
            string countryCode = null;
            string mobile = null;

            // Only SMS enrolment without a stored number collects input, so countryCode and mobile
            // stay null for TOTP or an existing number.
            if (_type == MFATypeEnum.SMS && string.IsNullOrEmpty(_existPhoneNumber))
            {
                if (string.IsNullOrEmpty(_existPhoneNumber))
                {
                    if (string.IsNullOrEmpty(txtMobile.Text) && _type != MFATypeEnum.TOTP)
                    {
                        // ConfigureAwait(false) lets the handler continue off the UI thread, which
                        // is why later UI updates are marshalled explicitly.
                        await UserDialogs.Instance.AlertAsync(AlertMessages.EnterMobileNumber, AlertTitles.Error,
                            ButtonTexts.Ok).ConfigureAwait(false);
                        return;
                    }

                    if (string.IsNullOrEmpty(txtCountry.Text) && _type != MFATypeEnum.TOTP)
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.SelectCountry, AlertTitles.Error,
                            ButtonTexts.Ok).ConfigureAwait(false);
                        return;
                    }

                    mobile = txtMobile.Text;
                    // The code is the text before the first space, so an entry like "+61
                    // Australia" yields "+61".
                    countryCode = txtCountry.Text.Split(' ')[0];
                }
            }


            // The button and loading indicator are updated on the main thread, and the fade is not
            // awaited before the registration call starts.
            Device.BeginInvokeOnMainThread(async () =>
            {
                loadingIndicator.IsVisible = true;
                btnNext.IsEnabled = false;
                btnNext.Opacity = 0.7;
                await btnNext.FadeTo(0, 250);
            });

            try
            {
                MfaResponse response = await _authenticationService.RegisterMFA(_userId, _username, countryCode, mobile, _codeChallenge);

                // The next page depends on the type in the server response, not on _type; a
                // response with no Details goes to the verify page.
                if (response.Details?.Type == MFATypeEnum.TOTP)
                {
                    
                    await Navigation.PushAsync(new MfaInfoPage(response, _username, _password));
                }
                else
                {
                    // The verify page receives the country code and mobile used here, which are
                    // null when an existing number was used.
                    await Navigation.PushAsync(new MfaVerifyPage(response, _userId, _username, _password, true, countryCode, mobile));
                }
            }
            catch (HttpException ex)
            {
                // Only HttpException is caught here and shown as an alert with the server message.
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            }
            finally
            {
                // This runs after navigation or an error alike, so the button is usable again when
                // the user returns to this page.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    loadingIndicator.IsVisible = false;
                    btnNext.IsEnabled = true;
                    btnNext.Opacity = 1;
                    await btnNext.FadeTo(1, 250);
                });
            }
        }

        /// <summary>
        /// Opens the help centre URL in the system-preferred browser and shows a generic error
        /// alert if launching fails.
        /// </summary>
        private async void OnHelpCenterTappedAsync(object sender, EventArgs args)
        {
            try
            {
                await Browser.OpenAsync(RaltaBex.EnvironmentValues.HelpCentreUrl, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                await DisplayAlert(AlertTitles.Error, AlertMessages.OpenBrowserError, ButtonTexts.Ok);
            }
        }

        /// <summary>
        /// Masks all but the last 4 characters of a phone number.
        /// </summary>
        /// <param name="phoneNumber">The original phone number.</param>
        /// <returns>The masked phone number.</returns>
        private string MaskPhoneNumber(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
            {
                // An empty or null number gives an empty string, so nothing is shown for it.
                return "";
            }

            // If the number is shorter than 4 characters, let's just return the whole thing masked.
            if (phoneNumber.Length < 4)
            {
                // Four asterisks are returned regardless of the actual length, so a short number
                // reveals neither its length nor its digits.
                return "****";
            }

            // Replace every non-whitespace character except the last four with '*'.
            Regex regex = new Regex(@"\S");
            // Spaces keep their place while other characters before the last four become '*'. For
            // example, "0412 345 678" (12 characters) splits into "0412 345" and " 678". That
            // gives "**** ***" + " 678" = "**** *** 678", so a trailing space counts toward the
            // four kept characters.
            string maskedPart = regex.Replace(phoneNumber.Substring(0, phoneNumber.Length - 4), "*");
            return maskedPart + phoneNumber.Substring(phoneNumber.Length - 4);
        }


        #endregion
    }
}
