/*
 * Settings screen that turns biometric login, the PIN code and language choice on or off, saving
 * each choice through the settings and secure-key services. Each switch calls an async handler,
 * and the handlers flip the other switch, so each change re-enters the other handler. Biometrics
 * and PIN exclude each other: turning one on switches the other off. The _pushPinPage flag lets
 * OnAppearing update the PIN switch without opening the PIN page.
 */
using FreshMvvm;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.PageModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        /// <summary>
        /// Only true while the user is changing the PIN switch; OnAppearing clears it while it
        /// restores the saved state.
        /// </summary>
        private bool _pushPinPage;

        public SettingsPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            Title = SettingsPageResources.PageTitle;

            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();

            #region Fingerprint setting

            // The fingerprint row stays hidden, and its switch untouched, unless the
            // hardware-detected setting is true.
            if (_settingsService.GetBool(SettingsEnum.FingerprintHardwareDetected))
            {
                fingerprintFrame.IsVisible = true;
                switchFingerprint.IsToggled = _settingsService.GetBool(SettingsEnum.UseFingerprint);
            }

            // Wraps the async handler so the Toggled event can await it.
            switchFingerprint.Toggled += async (sender, e) => await SwitchFingerprint_ToggledAsync(sender, e);

            #endregion Fingerprint setting

            #region Pin code setting

            switchPin.Toggled += async (sender, e) => await SwitchPin_ToggledAsync(sender, e);

            #endregion Pin code setting

            LoadTextFromResources();
        }

        #region EVENTS

        private void LoadTextFromResources()
        {
            // The language row is shown only when LocaleSelector is true; its labels are set
            // either way.
            if (RaltaBex.LocaleSelector)
            {
                languageFrame.IsVisible = true;
                btnLanguage.Text = RaltaBex.Language.Name;
            }

            lblFingerprint.FormattedText = SettingsPageResources.UseBiometricsLabel;
            lblFingerprintDesc.FormattedText = SettingsPageResources.UseBiometricsMessage;
            lblPinCode.FormattedText = SettingsPageResources.UsePinCodeLabel;
            lblPinCodeDesc.FormattedText = SettingsPageResources.UsePinCodeMessage;
            lblLanguage.FormattedText = SettingsPageResources.LanguageLabel;
            lblLanguageDesc.FormattedText = SettingsPageResources.LanguageMessage;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            _pushPinPage = false;

            // If this changes the switch, for example to true after the PIN page returns,
            // SwitchPin_ToggledAsync runs with _pushPinPage false and does not push the PIN page
            // again.
            switchPin.IsToggled = _settingsService.GetBool(SettingsEnum.UsePin);

            _pushPinPage = true;
        }

        #endregion EVENTS

        #region Use fingerprint event

        private async Task SwitchFingerprint_ToggledAsync(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                // On iOS, BypassLoginOnResume is set before the biometric prompt is shown.
                if (Device.RuntimePlatform == "iOS")
                {
                    RaltaBex.BypassLoginOnResume = true;
                }

                var request = new AuthenticationRequestConfiguration(SettingsPageResources.UseBiometricsLabel ?? "",
                    AlertMessages.VerifyToContinue ?? "");
                var result = await CrossFingerprint.Current.AuthenticateAsync(request);

                if (result.Authenticated)
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, true);
                    // Switching the PIN off runs SwitchPin_ToggledAsync with false, which deletes
                    // the stored PIN and clears UsePin.
                    switchPin.IsToggled = false;
                }
                else
                {
                    _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
                    // Re-enters this handler with false, which saves false a second time.
                    switchFingerprint.IsToggled = false;
                }
            }
            else
            {
                _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
            }
        }

        #endregion Use fingerprint event

        #region use pin code event

        private async Task SwitchPin_ToggledAsync(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                if (_pushPinPage)
                {
                    // Always false here, so the fingerprint switch goes off and its handler saves
                    // UseFingerprint as false.
                    switchFingerprint.IsToggled = !e.Value;
                    RaltaBex.PinPagePushMain = false;
                    Page page = FreshPageModelResolver.ResolvePageModel<PinPageModel>();
                    // UsePin is not saved here.
                    await Navigation.PushModalAsync(page);
                }
            }
            else
            {
                // Turning the PIN off removes the saved PIN from the secure store as well as the
                // flag.
                _securityService.Delete(SettingsEnum.Pin);
                _settingsService.SetBool(SettingsEnum.UsePin, false);
            }
        }

        #endregion use pin code event

        private void BtnLanguage_Clicked(object sender, EventArgs args)
        {
            // The push is not awaited.
            Navigation.PushAsync(new LanguagePage(false), true);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true blocks the hardware back button on this page.
            return true;
        }
    }
}
