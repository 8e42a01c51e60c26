/*
 * Confirms a date of birth typed into separate day, month and year fields before a study is
 * verified. Submit joins the fields into a yyyyMMdd string and parses it. On success it asks
 * IStudiesService to verify the study by its GUID; if verification passes, it refreshes the search
 * page given to the constructor and loads the re-fetched study into it. Parse failures and
 * exceptions show an alert, clear all three fields and refocus the day field. The TextChanged
 * handlers cap each field's length and move focus between fields as the user types.
 */
using System;
using System.Globalization;
using Acr.UserDialogs;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Renderers.CustomEntry;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StudyVerifyPage : ContentPage
    {
        /// <summary>
        /// Only the GUID of the study is read, both for the verify request and to fetch the study
        /// again afterwards.
        /// </summary>
        private Study study;
        /// <summary>
        /// The page that is refreshed after a successful verification; this page passes itself to
        /// its LoadStudy method.
        /// </summary>
        private SearchPage searchPage;

        public StudyVerifyPage(Study study, SearchPage searchPage)
        {
            InitializeComponent();
            this.study = study;
            this.searchPage = searchPage;

            // Submit is async void, so the click handler starts it without waiting for it to
            // finish.
            btnSubmit.Clicked += (sender, e) => Submit();

            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            lblConfirmDob.FormattedText = StudyVerifyPageResources.ConfirmDobLabel;
            lblConfirmDobMessage.FormattedText = StudyVerifyPageResources.ConfirmDobMessage;
            lblDateOfBirthExample.FormattedText = LabelMessages.DateOfBirthExample;
            btnSubmit.Text = ButtonTexts.Submit;
        }

        private async void Submit()
        {
            // get date of birth
            var dateOfBirthString = GetDateOfBirth();

            // notify user if empty
            if (string.IsNullOrEmpty(dateOfBirthString))
            {
                UserDialogs.Instance.HideLoading();
                await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyDob, AlertTitles.Error, ButtonTexts.Ok);
            }
            // from string to date conversion valid
            else if (DateTime.TryParseExact(dateOfBirthString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateOfBirth))
            {
                // The verification runs in a callback queued on the main thread, so Submit returns
                // before the request completes; the loading dialog closes when the using block is
                // disposed.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    using (UserDialogs.Instance.Loading(AlertTitles.Loading))
                    {
                        try
                        {
                            IStudiesService studyService = DependencyService.Get<IStudiesService>();

                            // verify study
                            if (await studyService.VerifyStudy(new StudyVerifyRequest { StudyGuid = study.GUID, DateOfBirth = dateOfBirth.Date.ToString("yyyyMMdd") }))
                            {
                                // refresh search results
                                await searchPage.Search();

                                // update verified study
                                await searchPage.LoadStudy(await studyService.GetStudy(study.GUID), this);

                                UserDialogs.Instance.HideLoading();
                            }
                            else
                            {
                                UserDialogs.Instance.HideLoading();
                                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToVerifyStudy, AlertTitles.Error, ButtonTexts.Ok);
                            }
                        }
                        catch (Exception ex)
                        {
                            UserDialogs.Instance.HideLoading();
                            await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);

                            // Clearing the fields raises their TextChanged handlers, which can
                            // move focus between fields; the final Focus call leaves the cursor in
                            // the day field.
                            dateOfBirthDay.Text = String.Empty;
                            dateOfBirthMonth.Text = String.Empty;
                            dateOfBirthYear.Text = String.Empty;
                            dateOfBirthDay.Focus();
                        }
                    }
                });
            }
            // invalid date
            else
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.InvalidDob, AlertTitles.Error, ButtonTexts.Ok);

                dateOfBirthDay.Text = String.Empty;
                dateOfBirthMonth.Text = String.Empty;
                dateOfBirthYear.Text = String.Empty;
                dateOfBirthDay.Focus();
            }
        }

        // combine day, month, year strings
        private string GetDateOfBirth()
        {
            // double check
            if (string.IsNullOrEmpty(dateOfBirthDay.Text) || string.IsNullOrEmpty(dateOfBirthMonth.Text) || string.IsNullOrEmpty(dateOfBirthYear.Text))
            {
                return string.Empty;
            }

            // The parts are joined year, month, day with no separator, and trimming drops stray
            // spaces, so " 1990", "03" and "05" become "19900305".
            return $"{dateOfBirthYear.Text.Trim()}{dateOfBirthMonth.Text.Trim()}{dateOfBirthDay.Text.Trim()}";
        }

        /////////////////////////////  RealTime validation ///////////////////////////

        private void DateOfBirthDay_TextChanged(object sender, TextChangedEventArgs e)
        {
            // transfers focus to next field after 2 character entry
            if (e.NewTextValue.Length == 2)
            {
                dateOfBirthMonth.Focus();
                return;
            }

            // enforce 2 character max entry
            if (e.NewTextValue.Length > 2)
            {
                // Restoring the old two-character text raises TextChanged again, and that second
                // call moves focus on to the month field.
                dateOfBirthDay.Text = e.OldTextValue;
            }
        }

        private void DateOfBirthMonth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // transfers focus to previous field if user tries to remove characters that were entered
            if (dateOfBirthMonth.Text.Length < 1)
            {
                dateOfBirthDay.Focus();
                return;
            }

            // transfers focus to next field after 2 character entry
            if (e.NewTextValue.Length == 2)
            {
                dateOfBirthYear.Focus();
                return;
            }

            // enforce 2 character max entry
            if (e.NewTextValue.Length > 2)
            {
                dateOfBirthMonth.Text = e.OldTextValue;
            }
        }

        private void DateOfBirthYear_TextChanged(object sender, TextChangedEventArgs e)
        {
             // transfers focus to previous field if user tries to remove characters that were entered
            if (dateOfBirthYear.Text.Length < 1)
            {
                dateOfBirthMonth.Focus();
                return;
            }

            // enforce 4 character max entry
            if (e.NewTextValue.Length == 5)
            {
                // Putting back the previous text keeps the year at four characters; because there
                // is no later field, focus stays here.
                dateOfBirthYear.Text = e.OldTextValue;
            }
        }
    }
}
