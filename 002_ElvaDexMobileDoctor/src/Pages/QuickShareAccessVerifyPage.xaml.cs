/*
 * Verifies a date of birth before opening a study reached through a share code. The three entry
 * fields are joined into a yyyyMMdd string and parsed. The normalized date is stored in
 * RaltaBex.DateOfBirthShareValidation before the study is requested from the studies service with
 * the share code. A returned study is kept in _study, and LoadStudy pushes a StudyPage with it. A
 * null result, an unparsable date or an exception each end in an error alert. The TextChanged
 * handlers cap field lengths and move focus between the fields as digits are typed or cleared.
 */
using System;
using System.Globalization;

using Acr.UserDialogs;

using Xamarin.Forms;

using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Utilities;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class QuickShareAccessVerifyPage : ContentPage
    {
        /// <summary>
        /// Set by Submit only when the service returns a study; LoadStudy hands it to StudyPage, so
        /// it is read after that assignment.
        /// </summary>
        private Study _study;
        private string _shareCode;

        private IStudiesService StudyService;

        public QuickShareAccessVerifyPage(string shareCode)
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = "Verify";

            StudyService = DependencyService.Get<IStudiesService>();

            _shareCode = shareCode;

            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            // Labels
            lblInfo.FormattedText = QuickShareAccessVerifyPageResources.AdditionalInfoLabel;
            lblDateOfBirth.FormattedText = QuickShareAccessVerifyPageResources.EnterDateOfBirthLabel;
            lblDateOfBirthExample.FormattedText = QuickShareAccessVerifyPageResources.DateOfBirthExample;

            // Buttons
            btnSubmit.Text = ButtonTexts.Submit;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // If a date of birth is already entered, return to the root page
            if (!string.IsNullOrEmpty(dateOfBirthDay.Text) && !string.IsNullOrEmpty(dateOfBirthMonth.Text) && !string.IsNullOrEmpty(dateOfBirthYear.Text))
            {
                // On first display the fields are empty, so the page stays. Coming back to it with
                // all three filled, as after leaving StudyPage, pops to the root instead.
                Navigation.PopToRootAsync();
            }
        }

        protected void Submit(System.Object sender, EventArgs args)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                using (UserDialogs.Instance.Loading(AlertTitles.Loading, maskType: MaskType.Black)) 
                {
                    try
                    {
                        DateTime dateOfBirth;

                        // Exact parsing needs two-digit day and month. For example, day "5", month
                        // "3", year "1980" join to "198035" and fail, while "05", "03" give
                        // "19800305". The empty string from GetDateOfBirth also fails and leads to
                        // the invalid date alert.
                        if (DateTime.TryParseExact(GetDateOfBirth(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateOfBirth))
                        {
                            // Reformatting the parsed date makes the stored value canonical
                            // yyyyMMdd. It is set before the service call, so it is in place when
                            // GetFromShareCode runs.
                            RaltaBex.DateOfBirthShareValidation = dateOfBirth.Date.ToString("yyyyMMdd");

                            Study study = await StudyService.GetFromShareCode(_shareCode);

                            if (study != null)
                            {
                                _study = study;
                                // The spinner is hidden before LoadStudy, which opens its own
                                // loading dialog in a later main-thread dispatch.
                                UserDialogs.Instance.Loading().Hide();
                                LoadStudy(_shareCode);
                            }
                            else
                            {
                                UserDialogs.Instance.Loading().Hide();
                                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToAccessStudyWithShareLink, AlertTitles.Error, ButtonTexts.Ok);
                            }
                        }
                        else
                        {
                            UserDialogs.Instance.Loading().Hide();
                            await UserDialogs.Instance.AlertAsync("Invalid DOB", AlertTitles.Error, ButtonTexts.Ok);
                        }
                    }
                    catch (Exception exception)
                    {
                        UserDialogs.Instance.Loading().Hide();
                        await UserDialogs.Instance.AlertAsync(exception.Message, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        public void LoadStudy(string shareCode)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                using (UserDialogs.Instance.Loading(AlertTitles.Loading, maskType: MaskType.Black))
                {
                    try
                    {
                        // Hidden at once, so the dialog lasts only until the push starts. A
                        // failure while navigating shows the UnableToGetStudy alert instead.
                        UserDialogs.Instance.Loading().Hide();

                        await Navigation.PushAsync(new StudyPage(_study, shareCode));
                    }
                    catch (Exception)
                    {
                        UserDialogs.Instance.Loading().Hide();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudy, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        private string GetDateOfBirth()
        {
            // Each part is trimmed and joined as year, month, day. If any field is empty, an empty
            // string is returned, which Submit rejects when parsing.
            if (!string.IsNullOrEmpty(dateOfBirthDay.Text) && !string.IsNullOrEmpty(dateOfBirthMonth.Text) && !string.IsNullOrEmpty(dateOfBirthYear.Text))
                return $"{dateOfBirthYear.Text.Trim()}{dateOfBirthMonth.Text.Trim()}{dateOfBirthDay.Text.Trim()}";

            return string.Empty;
        }

        private void DateOfBirthDay_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Two digits move focus on to the month field. A third character is undone by
            // restoring the old text (empty for a field that was), which raises TextChanged again
            // with at most two characters.
            if (e.NewTextValue.Length == 2)
            {
                dateOfBirthMonth.Focus();
            }
            else if (e.NewTextValue.Length > 2)
            {
                dateOfBirthDay.Text = e.OldTextValue ?? string.Empty;
            }
        }

        private void DateOfBirthMonth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the month moves focus back to the day field. The year handler does the
            // same, stepping back to the month.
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
                dateOfBirthMonth.Text = e.OldTextValue ?? string.Empty;
            }
        }

        private void DateOfBirthYear_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (dateOfBirthYear.Text.Length < 1)
            {
                dateOfBirthMonth.Focus();
            }
            else if (e.NewTextValue.Length > 4)
            {
                // The year allows up to four characters, and a fifth restores the previous text.
                // There is no forward focus step, since this is the last field.
                dateOfBirthYear.Text = e.OldTextValue ?? string.Empty;
            }
        }
    }
}
