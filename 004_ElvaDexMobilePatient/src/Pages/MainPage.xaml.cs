/*
 * Builds the signed-in shell: a side menu showing the user's name, mobile number and menu buttons,
 * beside a detail pane that hosts whichever page a button picks. The constructor reads colours,
 * flags, the current user and environment values from RaltaBex, so that shared state must be
 * filled before this page is created. Most handlers close the menu through IsPresented and set
 * Detail to a new NavigationPage tinted with the RaltaBex bar colours. Help instead opens the
 * system browser, sign-out returns to the root of the outer navigation stack, and external booking
 * pushes a page over the whole shell.
 */
namespace ElvaDex.Mobile.Patient.Pages {
    
    
    public partial class MainPage : global::Xamarin.Forms.MasterDetailPage {
        
        public MainPage() {
            this.InitializeComponent();
            // SplitOnLandscape shows menu and detail side by side in landscape and turns the menu
            // into a flyout in portrait.
            this.MasterBehavior = global::Xamarin.Forms.MasterBehavior.SplitOnLandscape;
            this.contentPage.BackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor;
            this.landingBgImage.Source = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.UseBackgroundLandingImage ? "landing_bg.jpg" : "logo.png";
            this.backgroundOverlay.BackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.BackgroundOverlayColor;
            this.backgroundOverlay.Opacity = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.BackgroundOverlayOpacity;
            // These affect the outer NavigationPage that holds this page, so its own bar and back
            // button are not drawn above the shell.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);
            // Detail is still null here, so this always creates the first SearchPage.
            this.LoadSearchPage();
            // Each missing name part stays empty while the joining space is kept, so a FirstName
            // of " Ana " with a null LastName gives "Ana ".
            string firstName = "";
            string lastName = "";
            if (!string.IsNullOrEmpty(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.CurrentUser.FirstName)) {
                firstName = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.CurrentUser.FirstName.Trim();
            }
            if (!string.IsNullOrEmpty(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.CurrentUser.LastName)) {
                lastName = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.CurrentUser.LastName.Trim();
            }
            // A plain string converts implicitly to a FormattedString with a single span.
            this.lblName.FormattedText = firstName + " " + lastName;
            this.lblPhoneNumber.FormattedText = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.CurrentUser.MobileNumber;
            this.lblName.TextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.LoginLabelColor;
            this.lblPhoneNumber.TextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.LoginLabelColor;
            this.btnMyAccount.Clicked += this.BtnMyAccount_Clicked;
            this.btnStudies.Clicked += this.BtnStudies_Clicked;
            this.btnSignOut.Clicked += this.BtnSignOut_Clicked;
            this.btnSettings.Clicked += this.BtnSettings_Clicked;
            this.btnAbout.Clicked += this.BtnAbout_Clicked;
            this.btnBooking.Clicked += this.BtnBooking_Clicked;
            this.btnHelp.Clicked += this.BtnHelp_ClickedAsync;
            if (!global::ElvaDex.Mobile.Patient.Cores.RaltaBex.ShowBookingButton) {
                this.btnBooking.IsVisible = false;
            }
            // Help stays visible only when a URL exists, and BtnHelp_ClickedAsync relies on that
            // check.
            if ((global::ElvaDex.Mobile.Patient.Cores.RaltaBex.EnvironmentValues == null) || string.IsNullOrEmpty(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.EnvironmentValues.HelpCentreUrl)) {
                this.btnHelp.IsVisible = false;
            }
            // Captions are set in code, after the visibility checks.
            this.LoadTextFromResources();
            // The resource refresh runs on the thread pool and is not awaited, so the constructor
            // returns at once. Captions set just above keep their current text, and nothing here
            // applies them again.
            System.Threading.Tasks.Task.Run(async() => {
                        await global::ElvaDex.Mobile.Patient.Models.ResourceStore.RefreshAsync(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.Language.CultureName);
                    });
        }
        
        private void LoadTextFromResources() {
            this.btnMyAccount.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.MyAccountLabel;
            this.btnStudies.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.StudiesLabel;
            this.btnSettings.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.SettingsLabel;
            this.btnSignOut.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.SignOutLabel;
            this.btnAbout.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.AboutLabel;
            this.btnBooking.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.BookingLabel;
            this.btnHelp.Text = global::ElvaDex.Mobile.Patient.Resx.MainPageResources.HelpLabel;
            // BookingButtonText is a resource key, not display text. It is looked up in
            // LoginPageResources, and a null or empty result keeps the default BookingLabel.
            if (!string.IsNullOrEmpty(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.BookingButtonText)) {
                string localizedBookingText = global::ElvaDex.Mobile.Patient.Resx.LoginPageResources.ResourceManager.GetString(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.BookingButtonText);
                if (!string.IsNullOrEmpty(localizedBookingText)) {
                    this.btnBooking.Text = localizedBookingText;
                }
            }
        }
        
        /// <summary>
        /// A new WebPage is built on every click, so nothing from an earlier visit carries over.
        /// </summary>
        private void BtnMyAccount_Clicked(object sender, System.EventArgs e) {
            this.IsPresented = false;
            this.Detail = new Xamarin.Forms.NavigationPage(new WebPage(global::ElvaDex.Mobile.Patient.Models.WebPageType.MyAccount)) {
                BarBackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor,
                BarTextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarTextColor};
        }
        
        /// <summary>
        /// This goes through LoadSearchPage, so an open search page is kept rather than rebuilt.
        /// </summary>
        private void BtnStudies_Clicked(object sender, System.EventArgs e) {
            this.LoadSearchPage();
        }
        
        private async void BtnSignOut_Clicked(object sender, System.EventArgs e) {
            try {
                // The black-masked loading overlay covers only the sign-out calls and closes
                // before navigation starts.
                using (Acr.UserDialogs.UserDialogs.Instance.Loading(global::ElvaDex.Mobile.Patient.Resx.AlertMessages.LoggingOut, maskType: Acr.UserDialogs.MaskType.Black)) {
                    // Order: drop the SignalR connection, log out through the global
                    // authentication service, then clear tokens only when a SessionManager exists.
                    // Any exception in these steps or in navigation ends in the error alert.
                    global::ElvaDex.Mobile.Patient.Cores.RaltaBex.DisconnectFromSignalR();
                    await Xamarin.Forms.DependencyService.Get<global::ElvaDex.Mobile.Patient.Services.IAuthenticationService>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance).LogOut();
                    if (global::ElvaDex.Mobile.Patient.Cores.RaltaBex.SessionManager != null) {
                        global::ElvaDex.Mobile.Patient.Cores.RaltaBex.ClearTokens();
                    }
                }
                // Returns to the first page of the outer navigation stack, below this shell.
                await this.Navigation.PopToRootAsync();
            }
            catch (System.Exception) {
                await this.DisplayAlert(global::ElvaDex.Mobile.Patient.Resx.AlertTitles.Error, global::ElvaDex.Mobile.Patient.Resx.AlertMessages.LoggingOutError, global::ElvaDex.Mobile.Patient.Resx.ButtonTexts.Ok);
            }
        }
        
        private void BtnBooking_Clicked(object sender, System.EventArgs e) {
            this.IsPresented = false;
            if (global::ElvaDex.Mobile.Patient.Cores.RaltaBex.ExternalBookingEnabled) {
                // The external booking page is pushed on top of the whole shell, not placed in the
                // detail pane.
                this.Navigation.PushAsync(new WebPage(global::ElvaDex.Mobile.Patient.Models.WebPageType.ExternalBookingPage));
            }
            else {
                this.Detail = new Xamarin.Forms.NavigationPage(new WebPage(global::ElvaDex.Mobile.Patient.Models.WebPageType.Booking)) {
                    BarBackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor,
                    BarTextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarTextColor};
            }
        }
        
        private void BtnAbout_Clicked(object sender, System.EventArgs e) {
            this.IsPresented = false;
            this.Detail = new Xamarin.Forms.NavigationPage(new AboutPage()) {
                BarBackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor,
                BarTextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarTextColor};
        }
        
        private async void BtnHelp_ClickedAsync(object sender, System.EventArgs e) {
            this.IsPresented = false;
            try {
                // EnvironmentValues cannot be null here, because the constructor hides this button
                // in that case. An unusable URL ends in the browser error alert.
                await Xamarin.Essentials.Browser.OpenAsync(global::ElvaDex.Mobile.Patient.Cores.RaltaBex.EnvironmentValues.HelpCentreUrl);
            }
            catch (System.Exception) {
                await this.DisplayAlert(global::ElvaDex.Mobile.Patient.Resx.AlertTitles.Error, global::ElvaDex.Mobile.Patient.Resx.AlertMessages.OpenBrowserError, global::ElvaDex.Mobile.Patient.Resx.ButtonTexts.Ok);
            }
        }
        
        private void BtnSettings_Clicked(object sender, System.EventArgs e) {
            this.IsPresented = false;
            this.Detail = new Xamarin.Forms.NavigationPage(new SettingsPage()) {
                BarBackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor,
                BarTextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarTextColor};
        }
        
        private void LoadSearchPage() {
            // A new SearchPage is made when Detail is null, is not exactly a NavigationPage, or
            // its current page is null or not exactly a SearchPage. For example, with AboutPage on
            // top a fresh search page replaces it, but with SearchPage already on top it is kept
            // along with its state.
            if (((this.Detail == null) 
                        || (this.Detail.GetType() != typeof(Xamarin.Forms.NavigationPage))) 
                        || ((this.Detail.GetType() == typeof(Xamarin.Forms.NavigationPage)) 
                        && ((((Xamarin.Forms.NavigationPage)(this.Detail)).CurrentPage == null) || (((Xamarin.Forms.NavigationPage)(this.Detail)).CurrentPage.GetType() != typeof(SearchPage))))) {
                // Activator.CreateInstance needs SearchPage to have a public parameterless
                // constructor.
                this.Detail = new Xamarin.Forms.NavigationPage((SearchPage)System.Activator.CreateInstance(typeof(SearchPage))) {
                    BarBackgroundColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarColor,
                    BarTextColor = global::ElvaDex.Mobile.Patient.Cores.RaltaBex.NavigationBarTextColor};
            }
            // The menu closes even when the existing search page is kept.
            this.IsPresented = false;
        }
        
        protected override bool OnBackButtonPressed() {
            // Every Detail set in this file is a NavigationPage, and the cast depends on that.
            // Returning true while SearchPage is on top swallows the back press, so the shell is
            // never popped from there.
            if ((((Xamarin.Forms.NavigationPage)(this.Detail)).CurrentPage != null) && (((Xamarin.Forms.NavigationPage)(this.Detail)).CurrentPage.GetType() == typeof(SearchPage))) {
                return true;
            }
            return base.OnBackButtonPressed();
        }
    }
}
