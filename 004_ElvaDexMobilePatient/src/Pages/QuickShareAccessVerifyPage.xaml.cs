/*
 * Collects the extra identity details a quick-share code requires, sends them with the short code
 * for verification, and on success loads the shared study and opens it. The constructor hides the
 * date of birth, surname and patient ID inputs whose flags are absent from the pre-verify
 * response, and Submit checks the same flags again when it builds the request. Submit passes the
 * returned long code to LoadStudy, which fetches the study and pushes StudyPage. Each of these
 * steps shows a loading dialog and alerts on failure, and the three date boxes move focus between
 * themselves as the user types.
 */
using System;
using System.Globalization;
using FreshMvvm;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class QuickShareAccessVerifyPage : ContentPage
    {
        /// <summary>
        /// Source of the short code and the validation flags. It is set once in the constructor and
        /// read by Submit.
        /// </summary>
        private ShareCodePreVerifyResponse response;

        public QuickShareAccessVerifyPage(ShareCodePreVerifyResponse response)
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = QuickShareAccessVerifyPageResources.PageTitle;

            this.response = response;

            // Each check tests one flag of the combined value, so any mix of the three inputs can
            // appear; a field whose flag is missing stays hidden and is left out of the request.
            if (!response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.DateOfBirth))
            {
                dobFrame.IsVisible = false;
                dobExampleGrid.IsVisible = false;
            }

            if (!response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.Surname))
            {
                surnameFrame.IsVisible = false;
            }

            if (!response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.PatientId))
            {
                patientIdFrame.IsVisible = false;
            }

            btnSubmit.Clicked += (sender, e) => Submit();

            LoadTextFromResources();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // If all three date boxes already hold text when the page appears, the user is sent
            // back to the root page instead of seeing this form again.
            if (!String.IsNullOrEmpty(dateOfBirthDay.Text) && !String.IsNullOrEmpty(dateOfBirthMonth.Text) && !String.IsNullOrEmpty(dateOfBirthYear.Text))
            {
                Navigation.PopToRootAsync();
            }
        }

        private void LoadTextFromResources()
        {
            lblInfo.FormattedText = QuickShareAccessVerifyPageResources.AdditionalInfoLabel;
            lblDateOfBirth.FormattedText = QuickShareAccessVerifyPageResources.EnterDateOfBirthLabel;
            lblDateOfBirthExample.FormattedText = LabelMessages.DateOfBirthExample;
            lblSurname.FormattedText = QuickShareAccessVerifyPageResources.EnterSurnameLabel;
            txtSurname.Placeholder = QuickShareAccessVerifyPageResources.SurnameLabel;
            lblPatientId.FormattedText = QuickShareAccessVerifyPageResources.EnterPatientIdLabel;
            txtPatientId.Placeholder = LabelMessages.PatientId;
            btnSubmit.Text = ButtonTexts.Submit;
        }

        void Submit()
        {
            // HideLoading is called before every alert or navigation so the dialog does not cover
            // them; the using block still disposes it on each exit path.
            Device.BeginInvokeOnMainThread(async () => {
                using (UserDialogs.Instance.Loading(AlertTitles.Loading))
                {
                    try
                    {
                        var request = new ShareCodeVerifyRequest
                        {
                            Code = response.ShortCode
                        };

                        if (response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.DateOfBirth))
                        {
                            DateTime parsedDate;

                            // For example, day "07", month "03" and year "1985" join to
                            // "19850307", which parses. A one-digit day such as "7" gives
                            // "1985037" and fails the exact format, as does the empty string from
                            // unfilled boxes; either way the invalid-date alert is shown and
                            // nothing is sent.
                            if (DateTime.TryParseExact(GetDateOfBirth(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                            {
                                request.DateOfBirth = parsedDate.Date.ToString("yyyyMMdd");
                            }
                            else
                            {
                                UserDialogs.Instance.HideLoading();
                                await UserDialogs.Instance.AlertAsync(AlertMessages.InvalidDob, AlertTitles.Error, ButtonTexts.Ok);
                                return;
                            }
                        }


                        // Surname and patient ID are added only when their flag is set and the
                        // text is not null; empty text is still sent as an empty string.
                        if (txtSurname != null && txtSurname.Text != null && response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.Surname))
                        {
                            request.Surname = txtSurname.Text;
                        }

                        if (txtPatientId != null && txtPatientId.Text != null && response.QuickShareValidationTypeEnum.HasFlag(QuickShareValidationTypeEnum.PatientId))
                        {
                            request.PatientId = txtPatientId.Text;
                        }

                        var shareService = DependencyService.Get<IShareService>();
                        var requestVerifyResponse = await shareService.RequestVerify(request);

                        UserDialogs.Instance.HideLoading();

                        // LoadStudy queues its own work on the main thread, so this call returns
                        // before the study has loaded.
                        LoadStudy(requestVerifyResponse.LongCode);
                    }
                    catch (Exception ex)
                    {
                        UserDialogs.Instance.HideLoading();

                        await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        /// <summary>
        /// A null study is turned into an exception, so a missing study and a failed lookup both
        /// show the same UnableToGetStudy alert.
        /// </summary>
        public void LoadStudy(string shareCode)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                using (UserDialogs.Instance.Loading(AlertTitles.Loading))
                {
                    try
                    {
                        var studiesService = DependencyService.Get<IStudiesService>();
                        var study = await studiesService.GetFromShareCode(shareCode);

                        if (study == null)
                        {
                            throw new Exception("No study");
                        }

                        UserDialogs.Instance.HideLoading();

                        await Navigation.PushAsync(new StudyPage(study, shareCode));
                    }
                    catch (Exception)
                    {
                        UserDialogs.Instance.HideLoading();

                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudy, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        string GetDateOfBirth()
        {
            if (!String.IsNullOrEmpty(dateOfBirthDay.Text) && !String.IsNullOrEmpty(dateOfBirthMonth.Text) && !String.IsNullOrEmpty(dateOfBirthYear.Text))
            {
                // The parts are joined as year, month, day so the result matches the yyyyMMdd
                // format that Submit parses.
                return (dateOfBirthYear.Text.Trim()) + (dateOfBirthMonth.Text.Trim()) + dateOfBirthDay.Text.Trim();
            }

            return String.Empty;
        }

        void DateOfBirthDay_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Two characters move focus to the month box; a third restores the old text, which
            // caps the day at two characters.
            if (e.NewTextValue.Length == 2)
            {
                dateOfBirthMonth.Focus();
            }
            else if (e.NewTextValue.Length > 2)
            {
                dateOfBirthDay.Text = e.OldTextValue;
            }
        }

        void DateOfBirthMonth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Emptying the month box sends focus back to day, so backspace carries across boxes;
            // otherwise the same two-character rule as day applies.
            if (dateOfBirthMonth.Text.Length < 1)
            {
                dateOfBirthDay.Focus();
            }
            else if (e.NewTextValue.Length == 2)
            {
                dateOfBirthYear.Focus();
            }
            else if (e.NewTextValue.Length > 2)
            {
                dateOfBirthMonth.Text = e.OldTextValue;
            }
        }

        void DateOfBirthYear_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Emptying the year box returns focus to month. A fifth character is undone, which
            // caps the year at four with no automatic advance.
            if (dateOfBirthYear.Text.Length < 1)
            {
                dateOfBirthMonth.Focus();
            }
            else if (e.NewTextValue.Length == 5)
            {
                dateOfBirthYear.Text = e.OldTextValue;
            }
        }
    }
}
