/*
 * Shows a TOTP enrolment screen built from an MFA response: the base64 QR code is decoded into an
 * image, the secret is shown as text that can be copied to the clipboard, and the Next button
 * passes the response and login credentials on to MfaVerifyPage. Services come from
 * DependencyService in the constructor, and the username and password are held only to forward
 * them.
 */
using System;
using Acr.UserDialogs;
using FreshMvvm;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class MfaInfoPage : ContentPage
    {
        private IAuthenticationService _authenticationService;
        private ISettingsService _settingsService;
        private ISecurityKeyService _securityService;
        private ISessionService _sessionService;
        private MfaResponse _mfaResponse;
        private string _username;
        private string _password;

        public MfaInfoPage(MfaResponse mfaResponse, string username, string password)
        {
            InitializeComponent();
            _sessionService = DependencyService.Get<ISessionService>();
            _authenticationService = DependencyService.Get<IAuthenticationService>();
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _mfaResponse = mfaResponse;
            // FromBase64String throws if Details or TotpQrCode is null or not valid base64, so the
            // page cannot be built without a QR code.
            var image = Convert.FromBase64String(mfaResponse.Details?.TotpQrCode);
            // The factory hands out a new stream on each call, as the image may be loaded again.
            imgQR.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(image));
            _username = username;
            _password = password;
            // Must run after _mfaResponse is assigned, since it reads the secret from it.
            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            lblTotpTitle.FormattedText = LabelMessages.TotpTitle;
            lblTotpMessage1.FormattedText = LabelMessages.TotpMessage1;
            lblTotpMessage2.FormattedText = LabelMessages.TotpMessage2;
            lblTotpMessage3.FormattedText = LabelMessages.TotpMessage3;
            btnNext.Text = ButtonTexts.Next;
            btnCopy.Text = ButtonTexts.Copy;
            lblSecret.Text = _mfaResponse.Details?.TotpSecret;
        }

        async void btnVerify_ClickedAsync(object sender, System.EventArgs e)
        {
            // Gives the same response and its UserId to the verify page; this page stays beneath
            // it on the navigation stack.
            await Navigation.PushAsync(new MfaVerifyPage(_mfaResponse,_mfaResponse.UserId, _username, _password,true, null, null));
        }


        async void btnCopy_ClickedAsync(object sender, EventArgs e)
        {
            // Copies the secret that LoadTextFromResources put in the label.
            await Clipboard.SetTextAsync(lblSecret.Text);

            // Nothing runs after this await, so ConfigureAwait(false) leaves no UI work off the
            // main thread.
            await UserDialogs.Instance.AlertAsync(AlertMessages.TextCopied, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
        }
    }
}
