/*
 * Lets a user change their password from a Xamarin.Forms page. The constructor styles the button,
 * hides the navigation bar and wires its click to a handler that reads the three entry fields.
 * Each time the page appears, the labels get their localized text and the form fades in. When it
 * disappears, the form's opacity is reset to 0. A click runs the local checks first and calls the
 * user service only if they pass; the service's response then picks which alert is shown.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using FreshMvvm;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class PasswordResetPage : ContentPage
    {
        private IUserService _userService;

        public PasswordResetPage()
        {
            InitializeComponent();
            btnChangePassword.BackgroundColor = RaltaBex.LoginButtonColor;
            btnChangePassword.TextColor = RaltaBex.LoginButtonTextColor;
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            NavigationPage.SetHasNavigationBar(this, false);
            _userService = Xamarin.Forms.DependencyService.Get<IUserService>();
            // The entry texts are read when the button is clicked, not when the handler is
            // attached, so the values passed are whatever the user has typed by then.
            btnChangePassword.Clicked += (sender, e) =>
            {
                ChangePasswordButtonClicked(txtCurrentPassword.Text, txtPassword.Text, txtConfirmPassword.Text);            
            };
        }

        private void LoadTextFromResources()
        {
            lblVersion.FormattedText = RaltaBex.ApplicationVersion;
            lblChangePasswordTitle.FormattedText = PasswordResetResources.ChangePasswordTitle;
            lblCurrentPassword.FormattedText = PasswordResetResources.EnterYourCurrentPasswordLbl;
            lblPassword.FormattedText = PasswordResetResources.EnterYourNewPasswordLbl;
            lblConfirmPassword.FormattedText = PasswordResetResources.ConfirmYourNewPasswordLbl;
            btnChangePassword.Text = PasswordResetResources.ChangePasswordBtnTxt;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Label and button texts are set again on every appearance, not once in the
            // constructor.
            LoadTextFromResources();
            ShowPasswordChangePage();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Setting opacity back to 0 lets the next FadeTo in ShowPasswordChangePage animate
            // from invisible to visible again.
            viewSignIn.Opacity = 0;
        }

        /// <summary>
        /// Being async void, OnAppearing does not wait for this; the 700 ms fade runs after the
        /// page has already appeared.
        /// </summary>
        private async void ShowPasswordChangePage()
        {
            viewConnectServer.IsVisible = false;
            viewSignIn.IsVisible = true;
            await viewSignIn.FadeTo(1, 700);
        }

        /// <summary>
        /// The first argument is the current password; all three values go to the service unchanged
        /// once the local checks pass.
        /// </summary>
        private async void ChangePasswordButtonClicked(string password, string newPassword, string reNewPassword)
        {
            bool isValidPassword = await ClientPasswordValidation(password, newPassword, reNewPassword);
            if (isValidPassword)
            {
                PasswordResetReponse passwordResetResponse = await _userService.ChangePassword(password, newPassword, reNewPassword);
                // False with a non-blank message shows the service's message. False with a blank
                // message is treated as a connectivity problem. True shows success.
                if (!passwordResetResponse.ChangePasswordResult
                    && !string.IsNullOrWhiteSpace(passwordResetResponse.PasswordRequirement.Message))
                {
                    await UserDialogs.Instance.AlertAsync(passwordResetResponse.PasswordRequirement.Message, AlertTitles.Error, ButtonTexts.Ok);
                }
                else if (!passwordResetResponse.ChangePasswordResult
                         && string.IsNullOrWhiteSpace(passwordResetResponse.PasswordRequirement.Message))
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.HttpExceptionCheckConnectivity, AlertTitles.Error, ButtonTexts.Ok);
                }
                else if (passwordResetResponse.ChangePasswordResult)
                {
                    await UserDialogs.Instance.AlertAsync(PasswordResetResources.PasswordChanged, AlertTitles.Success, ButtonTexts.Ok);
                    // The main page is pushed only after the user dismisses the success alert,
                    // because both calls are awaited in order.
                    await Navigation.PushModalAsync(new MainPage());
                }
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which shows exactly one alert; for
        /// example, an empty new password reports that field even if the confirmation is also
        /// empty.
        /// </summary>
        private async Task<bool> ClientPasswordValidation(string password, string newPassword, string reNewPassword)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                await UserDialogs.Instance.AlertAsync(PasswordResetResources.EnterCurrentPassword, AlertTitles.Error, ButtonTexts.Ok);
                return false;
            }
            if(string.IsNullOrWhiteSpace(newPassword))
            {
                await UserDialogs.Instance.AlertAsync(PasswordResetResources.EnterNewPassword, AlertTitles.Error, ButtonTexts.Ok);
                return false;
            } 
            if(string.IsNullOrWhiteSpace(reNewPassword))
            {
                await UserDialogs.Instance.AlertAsync(PasswordResetResources.ConfirmNewPassword, AlertTitles.Error, ButtonTexts.Ok);
                return false;
            } 
            // string.Equals compares ordinally and is case-sensitive, so "Secret1" and "secret1"
            // fail, and so does a trailing space.
            if(!newPassword.Equals(reNewPassword))
            {
                await UserDialogs.Instance.AlertAsync(PasswordResetResources.PasswordNotMatching, AlertTitles.Error, ButtonTexts.Ok);
                return false;
            }
            return true;
        }

    }
}
