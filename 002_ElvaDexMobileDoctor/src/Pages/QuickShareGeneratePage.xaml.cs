/*
 * Builds a page where the user picks an expiry date and whether to include the report, then asks
 * the studies service for an external share link to the study passed in. The constructor fills
 * labels from resources and sets the expiry a week ahead. A click shows a loading mask and calls
 * the service. On success it opens a page showing the link; a null response or any exception shows
 * an error alert instead.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using System.Net.Http;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class QuickShareGeneratePage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; its GUID picks the study to share on every click.
        /// </summary>
        Study study;
        
        public QuickShareGeneratePage(Study study)
        {
            InitializeComponent();

            this.study = study;

            LoadTextFromResources();

            this.Title = Resx.QuickShareGeneratedPageResources.PageTitle;
            btnGenerate.BackgroundColor = Color.FromHex("3498db");

            var color = RaltaBex.GenerateShareButtonColor;
            btnGenerate.BackgroundColor = RaltaBex.GenerateShareButtonColor;

            // Default expiry is seven days from now, so opening the page on 10 March proposes 17
            // March.
            dpExpiryDate.Date = DateTime.Now.AddDays(7);
        }

        void LoadTextFromResources()
        {
            lblSetExpiration.FormattedText = Resx.QuickShareGeneratedPageResources.SetExpirationLabel;
            lblSetExpirationDesc.FormattedText = Resx.QuickShareGeneratedPageResources.SetExpirationDescriptionMessage;

            lblIncludeReport.FormattedText = Resx.QuickShareGeneratedPageResources.IncludeReportLabel;
            lblIncludeReportDesc.FormattedText = Resx.QuickShareGeneratedPageResources.IncludeReportDescriptionMessage;

            btnGenerate.Text = Resx.ButtonTexts.Generate;
        }

        async void BtnGenerate_Clicked(object sender, EventArgs e)
        {
            using (UserDialogs.Instance.Loading(Resx.QuickShareGeneratedPageResources.GenerateQuickShareTitle, null, null, true, MaskType.Black))
            {
                try
                {
                    // Date and toggle are read at click time, so edits made after construction are
                    // sent.
                    ShareStudyExternalLink response = await DependencyService.Get<IStudiesService>().ShareStudy(study.GUID, dpExpiryDate.Date, switchIncludeReport.IsToggled);

                    if (response != null)
                        await Navigation.PushAsync(new QuickShareGeneratedInfoPage(response.ShareLink, this));
                    else
                    {
                        // The spinner is hidden first, as in the catch below.
                        UserDialogs.Instance.Loading().Hide();
                        await UserDialogs.Instance.AlertAsync(Resx.AlertMessages.UnableToCreateShare, Resx.AlertTitles.Error, Resx.ButtonTexts.Ok);
                    }
                }
                catch (Exception ex)
                {
                    // Hides the spinner before the alert so the mask does not cover it; the using
                    // block disposes the loading dialog after the alert returns.
                    UserDialogs.Instance.Loading().Hide();
                    await UserDialogs.Instance.AlertAsync(Resx.AlertMessages.UnableToCreateShare, Resx.AlertTitles.Error, Resx.ButtonTexts.Ok);
                }
            }
        }
    }
}
