/*
 * Shows an agreement page after sign-in, with its title, body and button labels taken from
 * resources and the server settings. Accepting records the acceptance and then opens the main
 * page. Declining ends the SignalR connection, logs out, clears stored tokens and ADFS cookies,
 * and returns to the root page.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AgreementPage
	{
		public AgreementPage()
		{
			InitializeComponent();

            // The height is fixed once, when the page is built, at two thirds of the main page:
            // for example, 900 gives 603.
            scrollView.HeightRequest = Application.Current.MainPage.Height * 0.67;

            lblAgreementTitle.FormattedText = AgreementPageResources.Agreement;
            lblAgreementBelow.FormattedText = AgreementPageResources.AgreementBelow;

            // The button reads Accept when the server requires acceptance, and Continue otherwise.
            btnAccept.Text = RaltaBex.ElvaDexServer.PostSignInAgreementMustAccept ? AgreementPageResources.Accept : AgreementPageResources.Continue;
            btnDecline.Text = AgreementPageResources.Decline;

            agreementBody.Html = RaltaBex.ElvaDexServer.PostSignInAgreementBody;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

		private async void BtnAccept_Clicked(object sender, EventArgs e)
		{
            var userService = DependencyService.Get<IUserService>();

            using (UserDialogs.Instance.Loading())
            {
                // Any error from the update is ignored, so the main page still opens even if the
                // acceptance was not saved.
                try
                {
                    await userService.UpdateAgreementAcceptanceAsync();
                }
                catch (Exception)
                {
                    // no op
                }
            }

            await Navigation.PushAsync(new MainPage());
        }

        private async void BtnDecline_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                var authenticationService = DependencyService.Get<IAuthenticationService>();

                using (UserDialogs.Instance.Loading(AlertMessages.LoggingOut, null, null, true, MaskType.Black))
                {
                    //End all existing connection
                    RaltaBex.DisconnectFromSignalR();

                    //Call the logout service
                    await authenticationService.LogOut();

                    // Tokens are cleared only when a session manager exists.
                    if (RaltaBex.SessionManager != null)
                        RaltaBex.ClearTokens();

                    // Cookies are flagged for clearing only for ADFS logins that have a web view.
                    if (RaltaBex.AdfsLogin && RaltaBex.AdfsWebView != null)
                        RaltaBex.AdfsWebView.ClearCookies = true;
                }
                await Navigation.PopToRootAsync();
            }
            catch (Exception)
            {
                // If any logout step throws, the steps after it are skipped and the user stays on
                // this page.
                await DisplayAlert(AlertTitles.Error, AlertMessages.LoggingOutError, ButtonTexts.Ok);
            }
        }
    }
}
