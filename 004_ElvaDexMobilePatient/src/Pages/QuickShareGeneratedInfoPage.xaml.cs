/*
 * Shows a quick-share link, built from a server address, "/qs/" and the given code, and lets the
 * user share or copy it. The constructor fills the labels, then asks the page that produced the
 * code to pop itself. The share button hands the link to a platform share service, and tapping the
 * link copies it and confirms with an alert.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Acr.UserDialogs;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class QuickShareGeneratedInfoPage : ContentPage
    {
        string code;
        public QuickShareGeneratedInfoPage(string code, QuickShareGeneratePage generatePage)
        {
            InitializeComponent();

            Title = QuickShareGeneratedInfoPageResources.PageTitle;

            this.code = code;

            // Each handler rebuilds this link from the stored code in the same way.
            lblUrl.FormattedText = RaltaBex.ElvaDexServer + "/qs/" + code;

            // Not awaited, so the pop starts while this page is still being constructed.
            generatePage.Navigation.PopAsync();

            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            lblInfoHeader.FormattedText = QuickShareGeneratedInfoPageResources.HeaderLabel;
            lblHelpTitle.FormattedText = QuickShareGeneratedInfoPageResources.HelpTitleLabel;
            lblHelpList1.FormattedText = QuickShareGeneratedInfoPageResources.HelpList1Label;
            lblHelpList2.FormattedText = QuickShareGeneratedInfoPageResources.HelpList2Label;
            btnShare.Text = ButtonTexts.Share;
        }

        public async void BtnShare_Clicked(object sender, EventArgs e)
        {
            await DependencyService.Get<ISystemService>().Share(RaltaBex.ElvaDexServer + "/qs/" + code, null);
        }

        public async void lblUrl_Clicked(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(RaltaBex.ElvaDexServer + "/qs/" + code);

            // Nothing follows this await, so resuming off the UI context touches no UI.
            await UserDialogs.Instance.AlertAsync(AlertMessages.UrlCopied, AlertTitles.Success, ButtonTexts.Ok).ConfigureAwait(false);
        }
    }
}
