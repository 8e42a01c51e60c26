/*
 * Shows an authenticator setup screen built from an MFA response: a QR image decoded from base64
 * and the secret as text. The user can copy the secret to the clipboard or go on to a verification
 * page. The response and the three login strings are kept in fields only to be handed unchanged to
 * that page.
 */
using System;
using System.Dynamic;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Resx;
using Xamarin.Essentials;
using Acr.UserDialogs;


namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class MfaInfoPage : ContentPage
    {
        IAuthenticationService _authenticationService;
        ISettingsService _settingsService;
        ISecurityKeyService _securityService;
        ISessionService _sessionService;
        MfaResponse _mfaResponse;
        string _username;
        string _password;
        string _zedUsername;

        public MfaInfoPage(MfaResponse mfaResponse, string username, string password, string zedUsername)
        {
            InitializeComponent();
            _sessionService = DependencyService.Get<ISessionService>();
            _authenticationService = DependencyService.Get <IAuthenticationService>();
            _settingsService = DependencyService.Get<ISettingsService>();
            _securityService = DependencyService.Get<ISecurityKeyService>();
            _mfaResponse = mfaResponse;

            // If Details or TotpQrCode is null, the null-conditional yields null and
            // Convert.FromBase64String throws ArgumentNullException; text that is not valid base64
            // throws FormatException.
            byte[] imageAsBytes = Convert.FromBase64String(mfaResponse.Details?.TotpQrCode);
            // The lambda makes a new stream on every call, so the image can be loaded again.
            imgQR.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageAsBytes));
            _username = username;
            _zedUsername = zedUsername;
            _password = password;

            // This runs after _mfaResponse is assigned, because it reads the secret from it.
            LoadTextFromResources();

        }

        void LoadTextFromResources()
        {
            lblTotpTitle.FormattedText = LabelMessages.TotpTitle;
            lblTotpMessage1.FormattedText = LabelMessages.TotpMessage1;
            lblTotpMessage2.FormattedText = LabelMessages.TotpMessage2;
            lblTotpMessage3.FormattedText = LabelMessages.TotpMessage3;
            btnNext.Text = ButtonTexts.Next;
            btnCopy.Text = ButtonTexts.Copy;
            // This label is the source for the copy button, so the clipboard gets whatever is
            // shown here.
            lblSecret.Text = _mfaResponse.Details?.TotpSecret;
        }

        private async void btnVerify_ClickedAsync(object sender, System.EventArgs e)
        {        

            // The page is pushed, not swapped in, so going back returns to this QR screen.
            await Navigation.PushAsync(new MfaVerifyPage(_mfaResponse, _username, _password, _zedUsername));
        }

        private async void btnCopy_ClickedAsync(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(lblSecret.Text);
            await UserDialogs.Instance.AlertAsync(AlertMessages.TextCopied, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
        }
    }
}
