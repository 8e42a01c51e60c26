/*
 * Builds the app's master-detail shell: a menu pane of buttons and a detail pane that always gets
 * a fresh NavigationPage styled with the RaltaBex bar colours. The constructor loads the search
 * page, shows the stored username and adjusts the menu for ADFS login and the server logo. Menu
 * handlers swap the detail page and close the menu. Sign-out tears down the connection and session
 * and then returns to the root page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class MainPage : MasterDetailPage
    {
        public MainPage()
        {
            InitializeComponent();
            // initialization
            MasterBehavior = MasterBehavior.SplitOnLandscape;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            LoadSearchPage();

            var securityKeyService = DependencyService.Get<ISecurityKeyService>();
            // Blocks until the stored username is read, then converts it to formatted label text.
            lblName.FormattedText = (FormattedString)securityKeyService.GetAsync(SettingsEnum.Username).Result;

            // With ADFS login, the settings button and its separator are hidden.
            if (RaltaBex.AdfsLogin)
            {
                btnSettings.IsVisible = false;
                seperatorSettings.IsVisible = false;
            }

            if (RaltaBex.GenericApp && !string.IsNullOrEmpty(RaltaBex.ElvaDexServer.LogoUrl))
            {
                imgLogo.Source = RaltaBex.ElvaDexServer.LogoUrl;
            }

            // Load text from Resources
            LoadTextFromResources();
        }

        void LoadTextFromResources()
        {
            btnStudies.Text = MainPageResources.StudiesLabel;
            btnSettings.Text = MainPageResources.SettingsLabel;
            btnSignOut.Text = MainPageResources.SignOutLabel;
            btnAbout.Text = MainPageResources.AboutLabel;
        }

        private void BtnStudies_Clicked(object sender, EventArgs e)
        {
            LoadSearchPage();
        }

        private void BtnSettings_Clicked(object sender, EventArgs e)
        {
            IsPresented = false;
            Detail = new NavigationPage(new SettingsPage())
            {
                BarBackgroundColor = RaltaBex.NavigationBarColor,
                BarTextColor = RaltaBex.NavigationBarTextColor,
            };
        }

        private async void BtnSignOut_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Disposing the loading dialog at the end of this block, even on an exception,
                // hides it before navigation or the error alert.
                using (UserDialogs.Instance.Loading(AlertMessages.LoggingOut, maskType: MaskType.Black))
                {
                    RaltaBex.DisconnectFromSignalR();
                    await DependencyService.Get<IAuthenticationService>().LogOut();
                    // Tokens are cleared only when a session manager exists.
                    if (RaltaBex.SessionManager != null)
                    {
                        RaltaBex.ClearTokens();
                    }
                    if (RaltaBex.AdfsLogin && RaltaBex.AdfsWebView != null)
                    {
                        RaltaBex.AdfsWebView.ClearCookies = true;
                    }
                }
                // Runs only after logout has finished.
                await Navigation.PopToRootAsync();
            }
            catch (Exception)
            {
                await DisplayAlert(AlertTitles.Error, AlertMessages.LoggingOutError, ButtonTexts.Ok);
            }
        }

        private void BtnAbout_Clicked(object sender, EventArgs e)
        {
            IsPresented = false;
            Detail = new NavigationPage(new AboutPage())
            {
                BarBackgroundColor = RaltaBex.NavigationBarColor,
                BarTextColor = RaltaBex.NavigationBarTextColor,
            };
        }

        /// <summary>
        /// Rebuilds the detail only when it is not already a NavigationPage currently showing
        /// SearchPage. For example, from Settings a new SearchPage is created, but an open search
        /// keeps its state and only the menu closes.
        /// </summary>
        private void LoadSearchPage()
        {
            // The null check runs first, so a null Detail short-circuits before any cast.
            if (Detail == null || Detail.GetType() != typeof(NavigationPage) ||
                (Detail.GetType() == typeof(NavigationPage) && ((NavigationPage)Detail).CurrentPage == null) || ((NavigationPage)Detail).CurrentPage.GetType() != typeof(SearchPage))
            {
                Detail = new NavigationPage((Page)Activator.CreateInstance(typeof(SearchPage)))
                {
                    BarBackgroundColor = RaltaBex.NavigationBarColor,
                    BarTextColor = RaltaBex.NavigationBarTextColor,
                };
            }
            IsPresented = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so back does nothing on the search page. The
            // cast holds because every detail page assigned in this class is a NavigationPage.
            if (((NavigationPage)Detail).CurrentPage != null && ((NavigationPage)Detail).CurrentPage.GetType() == typeof(SearchPage))
            {
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }
    }
}
