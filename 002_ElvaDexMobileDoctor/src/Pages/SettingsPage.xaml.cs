/*
 * Settings screen that shows fingerprint, PIN, language and change-password options and keeps
 * their switches in step with stored flags. Flags are read and written through ISettingsService,
 * and ISecurityKeyService removes the saved PIN when PIN use is turned off. Fingerprint and PIN
 * login exclude each other: turning one on sets the other switch off, and that switch's own
 * Toggled handler then clears its flag. The _pushPinPage flag separates a user tapping the PIN
 * switch from the page setting it in code, so only a real tap opens the PIN setup page.
 */
using FreshMvvm;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        /// <summary>
        /// Starts false so the PIN page can't be pushed before the first OnAppearing, which sets it
        /// to true.
        /// </summary>
        private bool _pushPinPage = false;

        public SettingsPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = SettingsPageResources.PageTitle;
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();

            // The fingerprint row stays hidden unless hardware was detected earlier and that
            // result was stored as a setting.
            if (_settingsService.GetBool(SettingsEnum.FingerprintHardwareDetected))
            {
                fingerprintFrame.IsVisible = true;
                switchFingerprint.IsToggled = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            }

            // Handlers are attached only after the initial IsToggled value is set, so restoring
            // the saved state doesn't start a fingerprint prompt.
            switchFingerprint.Toggled += async (sender, e) => await SwitchFingerprint_ToggledAsync(sender, e);
            switchPin.Toggled += async (sender, e) => await SwitchPin_ToggledAsync(sender, e);

            // The row shows if the selector is enabled, or if it is disabled but the current
            // language isn't the default. For example, selector off and current language equal to
            // the default gives false || false, so the row is hidden.
            languageFrame.IsVisible = RaltaBex.LocaleSelectorEnabled;
            languageFrame.IsVisible |= !RaltaBex.LocaleSelectorEnabled && LanguageManger.GetCurrentLanguage() != LanguageManger.GetDefaultLanguage();
            changePasswordFrame.IsVisible = true;
            btnLanguage.Text = RaltaBex.Language.Name;
            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            // iOS gets the Touch ID wording, and every other platform gets the fingerprint
            // wording.
            lblUseFingerprint.FormattedText = Device.RuntimePlatform == "iOS" ? SettingsPageResources.UseTouchIdLabel : SettingsPageResources.UseFingerprintLabel;
            lblUseFingerprintDesc.FormattedText = SettingsPageResources.UseFingerprintDescriptionMessage;
            lblUsePinCode.FormattedText = SettingsPageResources.UsePinCodeLabel;
            lblUsePinCodeDesc.FormattedText = SettingsPageResources.UsePinCodeDescriptionMessage;
            lblLanguage.FormattedText = SettingsPageResources.LanguageLabel;
            lblLanguageDesc.FormattedText = SettingsPageResources.LanguageDescriptionMessage;
            lblchangePassword.FormattedText = SettingsPageResources.ChangePasswordTitle;
            lblChangePasswordDesc.FormattedText = SettingsPageResources.ChangePasswordDescription;
            btnChangePassword.Text = SettingsPageResources.ChangePasswordButton;
        }
        #region Overriden Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Setting the switch here fires SwitchPin_ToggledAsync. Clearing the flag first stops
            // a stored UsePin of true from opening the PIN page again each time this page appears.
            _pushPinPage = false;
            switchPin.IsToggled = _settingsService.GetBool(SettingsEnum.UsePin);
            _pushPinPage = true;
        }

        #endregion

        private async Task SwitchFingerprint_ToggledAsync(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                //allows ignoring the app go to the background event upon finger print scanning
                if (Device.RuntimePlatform == Device.iOS)
                    RaltaBex.BypassLoginOnResume = true;//When the finger print screen is active the app goes to background so some extra steps are required 

                var auth_config = new AuthenticationRequestConfiguration(SettingsPageResources.UseFingerprintLabel ?? "", AlertMessages.VerifyToContinue ?? "");
                var auth_result = await CrossFingerprint.Current.AuthenticateAsync(auth_config);
                if (auth_result.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    // Turning the PIN switch off runs its off branch, which deletes the stored PIN
                    // and clears UsePin.
                    switchPin.IsToggled = false;
                }
                else
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
                    // Resets the switch after a failed or cancelled scan. This re-enters the
                    // handler with false, which only stores false again.
                    switchFingerprint.IsToggled = false;
                }
            }
            else
            {
                _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
            }
        }

        private async Task SwitchPin_ToggledAsync(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                if (_pushPinPage)
                {
                    // e.Value is true here, so this turns fingerprint off. Its handler then stores
                    // UseFingerprint as false.
                    switchFingerprint.IsToggled = !e.Value;
                    RaltaBex.PinPagePushMain = false;
                    var page = FreshPageModelResolver.ResolvePageModel<PinPageModel>();
                    // UsePin is not set here.
                    await Navigation.PushModalAsync(page);
                }
            }
            else
            {
                // Turning PIN off removes the stored PIN along with clearing the flag.
                _securityService.Delete(SettingsEnum.Pin);
                _settingsService.SetBool(SettingsEnum.UsePin, false);
            }
        }

        private void BtnLanguage_Clicked(object sender, EventArgs args)
        {
            Navigation.PushAsync(new LanguagePage(false));
        }
        private void BtnChangePassword_Clicked(object sender, EventArgs args)
        {
            Navigation.PushModalAsync(new PasswordResetPage());
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the hardware back button doesn't
            // leave this page.
            return true;
        }
    }
}
