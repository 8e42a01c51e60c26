/*
 * Shows a generated quick-share link, with a button that hands it to the platform share service
 * and a tappable label that copies it to the clipboard. The constructor stores the link before
 * loading the texts, because the label's text comes from it.
 */
using Acr.UserDialogs;
using System;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using Xamarin.Forms;
using Xamarin.Essentials;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class QuickShareGeneratedInfoPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor and then read by the label and both click handlers.
        /// </summary>
        private string shareLink;

        public QuickShareGeneratedInfoPage(string shareLink, QuickShareGeneratePage generatePage)
        {
            InitializeComponent();
            this.shareLink = shareLink;
            btnShare.BackgroundColor = Color.FromHex("3498db");
            var x =  RaltaBex.GenerateShareButtonColor;
            btnShare.BackgroundColor = RaltaBex.GenerateShareButtonColor;
            LoadTextFromResources();
            // Pops the top page of the generating page's navigation stack while this page is still
            // being built.
            generatePage.Navigation.PopAsync();
        }

        private void LoadTextFromResources()
        {
            Title = QuickShareGeneratedPageResources.PageTitle;
            lblUrl.FormattedText = shareLink;
            lblQuickShareHeader.FormattedText = QuickShareGeneratedPageResources.QuickShareGeneratedInfoHeaderMessage;
            btnShare.Text = ButtonTexts.Share;
        }


        public async void BtnShare_Clicked(object sender, EventArgs e)
        {
            var systemService = DependencyService.Get<ISystemService>();
            await systemService.Share(shareLink, null);
        }

        public async void lblUrl_Clicked(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(shareLink);
            // ConfigureAwait(false) lets the continuation leave the UI thread, which is harmless
            // here because nothing runs after the alert.
            await UserDialogs.Instance.AlertAsync(AlertMessages.UrlCopied, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
        }
    }
}
