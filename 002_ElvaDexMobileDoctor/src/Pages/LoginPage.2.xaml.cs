/*
 * Drives the login page from choosing a server to signing in. BtnConnect_Clicked turns the typed
 * host into an https address and fetches its description through _environmentsService. If RaltaBex
 * accepts it, the description is stored in shared RaltaBex state and ShowSignIn takes over.
 * ShowSignIn re-fetches from the stored Url, then sets up the language button, logo, name, banner,
 * pop-up and agreement from whatever RaltaBex.ElvaDexServer then holds. ShowConnectServer brings
 * back the connect view, and Strip reduces server markup to plain label text.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using SignalRChat;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Cores.Utils;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Renderers.CustomButtons;
using ElvaDex.Mobile.Doctor.Renderers.CustomEntry;
using ElvaDex.Mobile.Doctor.Renderers.CustomSearchBar;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Themes;
using ElvaDex.Mobile.Doctor.ViewModels;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Locks the connect view and swaps the button for a busy indicator while the request runs.
        /// The error branch and the HttpException branch undo those same four changes, so the user
        /// can edit the address and try again.
        /// </summary>
        private async void BtnConnect_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtServerUrl.Text))
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyUrl, AlertTitles.Error, ButtonTexts.Ok);
                txtServerUrl.Focus();
                return;
            }
            viewConnectServer.IsEnabled = false;
            viewConnectServer.Opacity = 0.7;
            await btnConnect.FadeTo(0, 250);
            btnConnectIndicator.IsVisible = true;
            try
            {
                ElvaDexServer server = await _environmentsService.Get("https://" + txtServerUrl.Text);

                if (RaltaBex.ElvaDexSupported(server))
                {
                    RaltaBex.ElvaDexServer = server;
                    // The server list is replaced by a one-entry list holding just the newly
                    // chosen server.
                    RaltaBex.ElvaDexServerList = new ObservableCollection<ElvaDexServer>() { server };
                    // A server without a usable logo address shows no logo.
                    if (Uri.TryCreate(server.LogoUrl?.Trim(), UriKind.Absolute, out var logo))
                        imgLogo.Source = ImageSource.FromUri(logo);
                    lblApplicatonName.FormattedText = server.Name;
                    await viewConnectServer.FadeTo(0, 500);
                    // The field is cleared so the connect view starts empty if ShowConnectServer
                    // shows it again.
                    this.txtServerUrl.Text = string.Empty;
                    // ShowSignIn is async void and is not awaited, so this handler finishes once
                    // ShowSignIn reaches its first await.
                    ShowSignIn();
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.ElvaDexNotSupported, AlertTitles.Error, ButtonTexts.Ok);
                    btnConnectIndicator.IsVisible = false;
                    viewConnectServer.IsEnabled = true;
                    viewConnectServer.Opacity = 1;
                    await btnConnect.FadeTo(1, 250);
                    txtServerUrl.Focus();
                }
            }
            catch (HttpException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
                btnConnectIndicator.IsVisible = false;
                viewConnectServer.IsEnabled = true;
                viewConnectServer.Opacity = 1;
                await btnConnect.FadeTo(1, 250);
                txtServerUrl.Focus();
            }
        }

        /// <summary>
        /// Restores what the success path changed: the connect view was faded to 0 and the button's
        /// opacity was set to 0. The closing fade is not awaited.
        /// </summary>
        private void ShowConnectServer()
        {
            viewSignIn.IsVisible = false;
            btnConnectIndicator.IsVisible = false;
            viewConnectServer.IsEnabled = true;
            btnConnect.Opacity = 1;
            viewConnectServer.IsVisible = true;
            viewConnectServer.FadeTo(1, 700);
        }

        /// <summary>
        /// Any exception from the refresh is swallowed, and a null result changes nothing, so the
        /// rest of the method uses the server description stored before the call.
        /// </summary>
        private async void ShowSignIn()
        {
            try
            {
                ElvaDexServer server = await _environmentsService.Get(RaltaBex.ElvaDexServer.Url);

                if (server != null)
                {
                    RaltaBex.ElvaDexServer = server;
                    RaltaBex.LocaleSelectorEnabled = server.LocaleSelectorEnabled;
                    RaltaBex.ShowDiagnosticWarning = server.ShowDiagnosticWarning;
                }
            }
            catch (Exception ex) { }
            // The button starts out visible only when the server enables the locale selector.
            btnLanguage.IsVisible = RaltaBex.LocaleSelectorEnabled;
            // The logo is replaced only for a GenericApp and only when LogoUrl trims to an
            // absolute URI.
            if (Uri.TryCreate(RaltaBex.ElvaDexServer.LogoUrl?.Trim(), UriKind.Absolute, out var logo) && RaltaBex.GenericApp)
            {
                this.imgLogo.Source = ImageSource.FromUri(logo);
            }
            this.lblApplicatonName.FormattedText = RaltaBex.ElvaDexServer.Name;
            // The |= can only turn the button on. With the selector disabled but a current
            // language that differs from the default, the button is still shown so the user can
            // switch back.
            btnLanguage.IsVisible |= !RaltaBex.LocaleSelectorEnabled && (LanguageManger.GetCurrentLanguage() != LanguageManger.GetDefaultLanguage());
            this.viewConnectServer.IsVisible = false;
            this.viewSignIn.IsVisible = true;
            await viewSignIn.FadeTo(1, 700);
            if (RaltaBex.ElvaDexServer.ShowLoginBanner && !string.IsNullOrEmpty(RaltaBex.ElvaDexServer.LoginBannerMessage))
            {
                // An empty colour setting falls back to the fixed blue.
                this.LoginBannerFrame.BackgroundColor = string.IsNullOrEmpty(RaltaBex.ElvaDexServer.LoginBannerBackgroundColour) ? Color.FromHex("#3498db") : Color.FromHex(RaltaBex.ElvaDexServer.LoginBannerBackgroundColour);
                this.LoginBannerName.Text = RaltaBex.ElvaDexServer.LoginBannerMessage;
                // Opacity is set to 0 before the banner becomes visible, so it fades in rather
                // than flashing at full strength.
                this.LoginBanner.Opacity = 0;
                this.LoginBanner.IsVisible = true;
                await LoginBanner.FadeTo(1, 500);
            }
            if (RaltaBex.ElvaDexServer.ShowLoginPopUp && !string.IsNullOrEmpty(RaltaBex.ElvaDexServer.LoginPopUpMessage))
            {
                // This is awaited, so the agreement controls below are set only after the pop-up
                // is dismissed.
                await UserDialogs.Instance.AlertAsync(RaltaBex.ElvaDexServer.LoginPopUpMessage, null, ButtonTexts.Ok);
            }
            if (RaltaBex.ElvaDexServer.ShowAgreement)
            {
                this.layoutAgreement.IsVisible = true;
                // Strip turns the server's markup into plain text for the label.
                this.lblAgreementLink.FormattedText = Strip(RaltaBex.ElvaDexServer.AgreementMarkup);
                if (RaltaBex.ElvaDexServer.AgreementMustAccept)
                {
                    this.layoutAgreementAccept.IsVisible = true;
                    this.lblAgreementAcceptance.Text = Strip(RaltaBex.ElvaDexServer.AgreementAcceptanceMarkup);
                    // The box is unchecked each time the sign-in view is shown, so acceptance has
                    // to be given again.
                    this.checkAgreement.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Failures while loading or navigating are swallowed, and no message is shown.
        /// </summary>
        private async void AgreementLink_TappedAsync(object sender, EventArgs args)
        {
            try
            {
                using (UserDialogs.Instance.Loading(AlertMessages.Loading, null, null, true, MaskType.Black))
                {
                    string agreement = await this._environmentsService.GetAgreement();
                    // The loading dialog is hidden before navigation or the error alert; the using
                    // block also disposes it afterwards.
                    UserDialogs.Instance.Loading().Hide();
                    if (!string.IsNullOrEmpty(agreement))
                    {
                        await Navigation.PushAsync(new WebPage(WebPageType.Agreement, "", agreement));
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void BtnBookmarks_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new BookmarkPage());
        }

        private void BtnLanguage_Clicked(object sender, EventArgs args)
        {
            Navigation.PushAsync(new LanguagePage(true));
        }

        private void BtnCloseBanner_Clicked(object sender, EventArgs e)
        {
            LoginBanner.IsVisible = false;
        }

        /// <summary>
        /// Only Internet or ConstrainedInternet access counts as online. The alert is queued on the
        /// main thread and not awaited, so the result returns at once.
        /// </summary>
        bool CheckNetwork()
        {
            bool online = true;
            var current = Connectivity.NetworkAccess;
            if (current != NetworkAccess.Internet && current != NetworkAccess.ConstrainedInternet)
            {
                //no network  
                online = false;
            }
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!online)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.NoNetworkConnection, AlertTitles.NoNetworkConnection, ButtonTexts.Ok);
                }
            });
            return online;
        }

        private string Strip(string text)
        {
            // Removes every tag and each &nbsp;, then trims; for example, "<b>Terms</b>&nbsp;"
            // becomes "Terms". Regex.Replace throws on null input.
            return Regex.Replace(text, "<[^>]+>|&nbsp;", "").Trim();
        }
    }
}
