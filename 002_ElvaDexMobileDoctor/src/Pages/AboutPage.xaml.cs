/*
 * Builds the about screen: it sets the title and version label, gives four buttons localized
 * captions, and wires each button to push a WebPage for one document type. It also swallows the
 * hardware back button.
 */
using System;
using FreshMvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();

            // An empty back-button title means pages pushed from this one show no text beside
            // their back arrow, rather than this page's title.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = AboutPageResources.PageTitle;

            lblVersion.FormattedText = RaltaBex.ApplicationVersion;
            // Each handler is attached once, in the constructor, so every tap pushes exactly one
            // new WebPage.
            btnPrivacyPolicy.Clicked += BtnPrivacyPolicy_Clicked;
            btnTermsAndConditions.Clicked += BtnTermsAndConditions_Clicked;

            btnMedicalDisclaimer.Clicked += BtnMedicalDisclaimer_Clicked;
            btnGdpr.Clicked += BtnGdpr_Clicked;

            LoadTextFromResources();
        }

        void LoadTextFromResources()
        {
            btnMedicalDisclaimer.Text = WebPagesResources.MedicalDisclaimer;
            btnPrivacyPolicy.Text = WebPagesResources.PrivacyPolicy;
            btnGdpr.Text = WebPagesResources.Gdpr;
            btnTermsAndConditions.Text = WebPagesResources.TermsAndConditions;
        }

        private async void BtnMedicalDisclaimer_Clicked(object sender, EventArgs e)
        {
            // Each button handler pushes a fresh WebPage, varying only the WebPageType and passing
            // two empty strings.
            await Navigation.PushAsync(new WebPage(ElvaDex.Mobile.Doctor.Models.WebPageType.MedicalDisclaimer, "", ""));
        }

        private async void BtnPrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new WebPage(ElvaDex.Mobile.Doctor.Models.WebPageType.PrivacyPolicy, "", ""));
        }

        private async void BtnGdpr_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new WebPage(ElvaDex.Mobile.Doctor.Models.WebPageType.Gdpr, "", ""));
        }

        private async void BtnTermsAndConditions_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new WebPage(ElvaDex.Mobile.Doctor.Models.WebPageType.TermsAndConditions, "", ""));
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so this page is not popped by
        /// it.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
    
}
