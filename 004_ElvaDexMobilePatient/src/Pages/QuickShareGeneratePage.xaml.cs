/*
 * Lets the user create a quick-share code for one study. The constructor keeps the study, fills
 * the labels from resources, hides the report frame when RaltaBex.ShowReportButton is false, and
 * wires the submit button. On submit, an empty day count becomes 7, and then Generate checks it on
 * the main thread. A valid count is sent in a CreateShareCodeRequest through the IShareService
 * from DependencyService, and the returned code opens QuickShareGeneratedInfoPage. Bad input or a
 * failed request shows an error alert instead.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuickShareGeneratePage : ContentPage
	{
		private Study study;
		
		public QuickShareGeneratePage(Study study)
		{
			InitializeComponent();
			Title = QuickShareGeneratedPageResources.PageTitle;
			this.study = study;
			btnSubmit.Clicked += (sender, e) =>
			{
				// Only an empty field gets the default, so whitespace or text still reaches the
				// parse check and fails there.
				if (string.IsNullOrEmpty(txtDays.Text))
				{
					txtDays.Text = "7";
				}
				Generate();
			};
			if (!RaltaBex.ShowReportButton)
			{
				ReportFrame.IsVisible = false;
			}
			LoadTextFromResources();
		}

		private void LoadTextFromResources()
		{
			lblHeader.FormattedText = QuickShareGeneratedPageResources.HeaderLabel;
			lblDays.FormattedText = QuickShareGeneratedPageResources.DaysLabel;
			lblDaysDesc.FormattedText = QuickShareGeneratedPageResources.DaysDescriptionLabel;
			lblIncludeReport.FormattedText = QuickShareGeneratedPageResources.IncludeReportLabel;
			lblIncludeReportDesc.FormattedText = QuickShareGeneratedPageResources.IncludeReportDescriptionLabel;
			btnSubmit.Text = ButtonTexts.Submit;
		}

		private void Generate()
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				// For example, "abc" fails to parse and takes the else branch, while "0" or "-3"
				// parse but fail the days < 1 check.
				if (int.TryParse(txtDays.Text, out var days))
				{
					if (days < 1)
					{
						await UserDialogs.Instance.AlertAsync(AlertMessages.InvalidDays, 
							AlertTitles.Error, ButtonTexts.Ok);
					}
					else
					{
						using (UserDialogs.Instance.Loading(AlertTitles.GenerateQuickShare))
						{
							try
							{
								var shareService = DependencyService.Get<IShareService>();
								var share = await shareService.Create(new CreateShareCodeRequest()
								{
									StudyGuid = study.GUID,
									Days = days,
									IncludeReport = switchIncludeReport.IsToggled
								});
								await Navigation.PushAsync(new QuickShareGeneratedInfoPage(share.Code, this));
							}
							catch (Exception)
							{
								// Hides the loading indicator before the alert so the alert does
								// not appear under it, since the using block only disposes it
								// after the alert is closed.
								UserDialogs.Instance.HideLoading();
								await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToCreateShare, 
									AlertTitles.Error, ButtonTexts.Ok);
							}	
						}
					}
				}
				else
				{
					await UserDialogs.Instance.AlertAsync(AlertMessages.InvalidDays, 
						AlertTitles.Error, ButtonTexts.Ok);
				}
			});	
		}
	}
}
