/*
 * Shows an about screen with the application version and four buttons, each pushing a WebPage for
 * a different WebPageType onto the navigation stack. The hardware back button is consumed, so this
 * page cannot be left that way.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;

namespace ElvaDex.Mobile.Patient.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AboutPage : ContentPage
	{
		public AboutPage()
		{
			InitializeComponent();
			// Must follow InitializeComponent, because the label and buttons it fills are created
			// there.
			LoadTextFromResources();
			// Sets the back-button text shown on pages pushed on top of this one, such as the
			// WebPage instances opened below.
			NavigationPage.SetBackButtonTitle(this, "");
			Title = AboutPageResources.PageTitle;

			btnPrivacyPolicy.Clicked += BtnPrivacyPolicy_Clicked;
			btnTermsAndConditions.Clicked += BtnTermsAndConditions_Clicked;
			btnLegalNotices.Clicked += BtnLegalNotices_Clicked;
			btnGdpr.Clicked += BtnGdpr_Clicked;
		}

		void LoadTextFromResources()
		{
			lblVersion.FormattedText = RaltaBex.ApplicationVersion;
			btnPrivacyPolicy.Text = AboutPageResources.PrivacyPolicyLabel;
			btnTermsAndConditions.Text = AboutPageResources.TermsAndConditionsLabel;
			btnLegalNotices.Text = AboutPageResources.LegalNoticesLabel;
			btnGdpr.Text = AboutPageResources.GdprLabel;
		}

		async void BtnLegalNotices_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new WebPage(WebPageType.LegalNotices, "", ""));
		}

		async void BtnTermsAndConditions_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new WebPage(WebPageType.TermsAndConditions, "", ""));
		}

		async void BtnPrivacyPolicy_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new WebPage(WebPageType.PrivacyPolicy, "", ""));
		}

		async void BtnGdpr_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new WebPage(WebPageType.Gdpr, "", ""));
		}

		/// <summary>
		/// Returning true marks the hardware back press as handled, so it does not pop this page.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}
	}
}
