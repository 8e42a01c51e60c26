using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using FFImageLoading.Forms;
using FreshMvvm;
using Plugin.Fingerprint;
using Plugin.LatestVersion;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
#if SDCORE_APP // namespaces of another program
using ElvaDex.Mobile.Doctor.Clients;
using ElvaDex.Mobile.Doctor.Resources;
using ElvaDex.Mobile.Doctor.Helpers;
#endif
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Renderers.CustomButtons;
using ElvaDex.Mobile.Doctor.Renderers.CustomEntry;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        private ScrollView viewConnectServer;
        private Label lblConnectServer;
        private Label lblServerUrl;
        private Label lblHttps;
        private VerticalCenteredEntry txtServerUrl;
        private ActivityIndicator btnConnectIndicator;
        private Button btnConnect;
        private ScrollView viewSignIn;
        private Grid LoginBanner;
        private Frame LoginBannerFrame;
        private Label LoginBannerName;
        private Button closeLoginBanner;
        private CachedImage imgLogo;
        private CachedImage imgLargeLogo;
        private Image landingImage;
        private Label lblApplicatonName;
        private Label lblSignInAccount;
        private Label lblUsername;
        private NoBorderEntry txtUsername;
        private Label lblPassword;
        private NoBorderEntry txtPassword;
        private StackLayout layoutAgreement;
        private Label lblAgreementLink;
        private Grid layoutAgreementAccept;
        private CheckBox checkAgreement;
        private Label lblAgreementAcceptance;
        private ActivityIndicator btnSignInIndicator;
        private Button btnSignIn;
        private StackLayout footer;
        private NoBorderButton btnBookmarks;
        private NoBorderButton btnLanguage;
        private Label lblVersion;

        // Another program's constructor; LoginPage.xaml.cs holds this page's own.
#if SDCORE_APP
        public LoginPage()
        {
            InitializeComponent();
            // The page starts on the server-connection step with the banner hidden.
            viewConnectServer.IsVisible = true;
            LoginBanner.IsVisible = false;
            // Automatic sign-in is turned off whenever this page is created.
            ConfigUtility.AutoLogin = false;
            // An existing client is kept; a new one is created only when none exists.
            if (CurrentApp.CurrentClient == null)
                CurrentApp.CurrentClient = new DicomClient();
            ((NavigationPage)App.Current.MainPage).BarTextColor = ColorResources.LightGray;
            ((NavigationPage)App.Current.MainPage).BarBackgroundColor = Color.White;

            e_shareFile();
        }
#endif

        private void InitializeComponent()
        {
            BackgroundColor = Color.FromHex("#EFEFEF");

            var backgroundImage = new Image
            {
                Aspect = Aspect.AspectFill,
                Source = "landing_bg.jpg"
            };
            var backgroundOverlay = new Grid
            {
                BackgroundColor = Color.White,
                Opacity = 0.6
            };
            var backgroundLayout = new RelativeLayout();
            backgroundLayout.Children.Add(backgroundImage,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));
            backgroundLayout.Children.Add(backgroundOverlay,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));
            var backgroundHost = new AbsoluteLayout { Children = { backgroundLayout } };
            AbsoluteLayout.SetLayoutBounds(backgroundHost, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(backgroundHost, AbsoluteLayoutFlags.All);

            // Server connection view
            lblConnectServer = new Label
            {
                FontSize = 25,
                TextColor = Color.FromHex("#2C3E50")
            };
            var connectHeader = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 15),
                Spacing = 10,
                Children =
                {
                    new Image
                    {
                        Source = "logo.png",
                        WidthRequest = 150,
                        HeightRequest = 60,
                        HorizontalOptions = LayoutOptions.Start
                    },
                    lblConnectServer
                }
            };

            lblServerUrl = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#2C3E50")
            };
            var serverUrlHeader = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5),
                Children = { lblServerUrl }
            };
            Grid.SetRow(serverUrlHeader, 1);

            lblHttps = new Label
            {
                Text = "https://",
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Gray,
                FontSize = 16
            };
            txtServerUrl = new VerticalCenteredEntry
            {
                Placeholder = "app.imaging-portal.example",
                VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent,
                TextColor = Color.Black,
                Keyboard = Keyboard.Url,
                HeightRequest = 40
            };
            txtServerUrl.Completed += BtnConnect_Clicked;
            Grid.SetColumn(txtServerUrl, 1);
            var serverUrlGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children = { lblHttps, txtServerUrl }
            };
            Grid.SetRow(serverUrlGrid, 2);

            btnConnectIndicator = new ActivityIndicator
            {
                IsVisible = false,
                IsRunning = true
            };
            btnConnect = new Button
            {
                BackgroundColor = Color.FromHex("#3498DB"),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                IsVisible = true
            };
            btnConnect.Clicked += BtnConnect_Clicked;
            var connectButtonLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5, 0, 15),
                Children =
                {
                    new Grid
                    {
                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                        Children = { btnConnectIndicator, btnConnect }
                    }
                }
            };
            Grid.SetRow(connectButtonLayout, 3);

            viewConnectServer = new ScrollView
            {
                Opacity = 0,
                IsVisible = false,
                Content = new Frame
                {
                    BackgroundColor = Color.Transparent,
                    HasShadow = false,
                    Padding = new Thickness(0),
                    Margin = new Thickness(20),
                    VerticalOptions = LayoutOptions.Center,
                    Content = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                        Children = { connectHeader, serverUrlHeader, serverUrlGrid, connectButtonLayout }
                    }
                }
            };

            // Sign-in view
            var topSpacer = new Grid();

            LoginBannerName = new Label
            {
                FontSize = 13,
                Padding = new Thickness(10, 10, 5, 10),
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            closeLoginBanner = new Button
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Image = "ic_btn_close.png",
                TextColor = Color.White,
                Padding = new Thickness(0, 0, 5, 0)
            };
            Grid.SetColumn(closeLoginBanner, 1);
            closeLoginBanner.Clicked += BtnCloseBanner_Clicked;
            LoginBannerFrame = new Frame
            {
                HasShadow = false,
                CornerRadius = 5,
                Padding = new Thickness(0, 0),
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = new GridLength(25) }
                    },
                    Children = { LoginBannerName, closeLoginBanner }
                }
            };
            LoginBanner = new Grid
            {
                Margin = new Thickness(20, 0, 20, 10),
                IsVisible = false,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new Grid
                            {
                                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                                Children = { LoginBannerFrame }
                            }
                        }
                    }
                }
            };
            Grid.SetRow(LoginBanner, 1);

            imgLogo = new CachedImage
            {
                Source = "logo.png",
                WidthRequest = 160,
                HeightRequest = 80
            };
            imgLargeLogo = new CachedImage
            {
                Source = "logo.png",
                WidthRequest = 300,
                HeightRequest = 150,
                IsVisible = false
            };
            var logoGrid = new Grid
            {
                Margin = new Thickness(20, 5),
                Children = { imgLogo, imgLargeLogo }
            };
            Grid.SetRow(logoGrid, 2);

            var upperSpacer = new Grid();
            Grid.SetRow(upperSpacer, 3);

            landingImage = new Image
            {
                Source = "landing_img.png",
                WidthRequest = 100,
                HeightRequest = 36
            };
            lblApplicatonName = new Label
            {
                TextColor = Color.FromHex("#808285"),
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center
            };
            var applicationGrid = new Grid
            {
                Margin = new Thickness(20, 5),
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Spacing = 10,
                        Children = { landingImage, lblApplicatonName }
                    }
                }
            };
            Grid.SetRow(applicationGrid, 4);

            var lowerSpacer = new Grid();
            Grid.SetRow(lowerSpacer, 5);

            lblSignInAccount = new Label { FontSize = 25 };
            var signInHeader = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 10),
                Children = { lblSignInAccount }
            };

            lblUsername = new Label
            {
                FontSize = 13,
                TextColor = Color.FromHex("#2C3E50"),
                FontAttributes = FontAttributes.Bold
            };
            txtUsername = new NoBorderEntry
            {
                Keyboard = Keyboard.Email,
                HeightRequest = 40,
                BackgroundColor = Color.Transparent
            };
            var usernameLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5),
                Children = { lblUsername, txtUsername }
            };
            Grid.SetRow(usernameLayout, 1);

            lblPassword = new Label
            {
                FontSize = 13,
                TextColor = Color.FromHex("#2C3E50"),
                FontAttributes = FontAttributes.Bold
            };
            txtPassword = new NoBorderEntry
            {
                IsPassword = true,
                HeightRequest = 40,
                BackgroundColor = Color.Transparent
            };
            var passwordLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5),
                Children = { lblPassword, txtPassword }
            };
            Grid.SetRow(passwordLayout, 2);

            lblAgreementLink = new Label
            {
                FontSize = 13,
                TextColor = Color.FromHex("#3498DB"),
                HorizontalOptions = LayoutOptions.Center,
                TextDecorations = TextDecorations.Underline
            };
            var agreementLinkTap = new TapGestureRecognizer();
            agreementLinkTap.Tapped += AgreementLink_TappedAsync;
            lblAgreementLink.GestureRecognizers.Add(agreementLinkTap);

            checkAgreement = new CheckBox();
            checkAgreement.CheckedChanged += OnAgreementAcceptChanged;
            lblAgreementAcceptance = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = 13
            };
            Grid.SetColumn(lblAgreementAcceptance, 1);
            layoutAgreementAccept = new Grid
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                IsVisible = false,
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(25) },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Children = { checkAgreement, lblAgreementAcceptance }
            };
            layoutAgreement = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 10),
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(10),
                IsVisible = false,
                BackgroundColor = Color.FromRgba(211, 211, 211, 80),
                Opacity = 0.8,
                Children = { lblAgreementLink, layoutAgreementAccept }
            };
            Grid.SetRow(layoutAgreement, 3);

            btnSignInIndicator = new ActivityIndicator
            {
                IsVisible = false,
                IsRunning = true
            };
            btnSignIn = new Button
            {
                BackgroundColor = Color.FromHex("#3498DB"),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                IsVisible = true
            };
            // LoginPage.xaml.cs wires this page's own sign-in; the other program's is wired here.
#if SDCORE_APP
            btnSignIn.Clicked += BtnSignIn_Clicked;
#endif
            var signInButtonLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5, 0, 15),
                Children =
                {
                    new Grid
                    {
                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                        Children = { btnSignInIndicator, btnSignIn }
                    }
                }
            };
            Grid.SetRow(signInButtonLayout, 4);

            footer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 5, 0, 15),
                IsVisible = false,
                Children =
                {
                    new Grid
                    {
                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                        Children =
                        {
                            new Image
                            {
                                Source = "footer.png",
                                WidthRequest = 300,
                                HeightRequest = 36
                            }
                        }
                    }
                }
            };
            Grid.SetRow(footer, 5);

            var signInFormHost = new Grid
            {
                Padding = new Thickness(0),
                Margin = new Thickness(30, 0),
                Children =
                {
                    new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                        Children =
                        {
                            signInHeader,
                            usernameLayout,
                            passwordLayout,
                            layoutAgreement,
                            signInButtonLayout,
                            footer
                        }
                    }
                }
            };
            Grid.SetRow(signInFormHost, 6);

            btnBookmarks = new NoBorderButton
            {
                Image = "ic_bookmarks.png",
                IsVisible = false,
                TextColor = Color.FromHex("#607D8B"),
                HorizontalOptions = LayoutOptions.Center
            };
            btnBookmarks.Clicked += BtnBookmarks_Clicked;
            btnLanguage = new NoBorderButton
            {
                Image = "ic_language.png",
                IsVisible = false,
                TextColor = Color.FromHex("#607D8B"),
                HorizontalOptions = LayoutOptions.Center
            };
            btnLanguage.Clicked += BtnLanguage_Clicked;
            var toolbarLayout = new StackLayout
            {
                Margin = new Thickness(0, 10),
                Spacing = 20,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Children = { btnBookmarks, btnLanguage }
            };
            Grid.SetRow(toolbarLayout, 7);

            lblVersion = new Label
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                FontSize = 10,
                TextColor = Color.FromHex("#808285"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            var versionLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(20, 5, 20, 10),
                Children = { lblVersion }
            };
            Grid.SetRow(versionLayout, 8);

            viewSignIn = new ScrollView
            {
                Opacity = 0,
                IsVisible = false,
                Content = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    Children =
                    {
                        topSpacer,
                        LoginBanner,
                        logoGrid,
                        upperSpacer,
                        applicationGrid,
                        lowerSpacer,
                        signInFormHost,
                        toolbarLayout,
                        versionLayout
                    }
                }
            };

            Content = new ContentView
            {
                Content = new Grid
                {
                    RowDefinitions = { new RowDefinition { Height = GridLength.Star } },
                    Children = { backgroundHost, viewConnectServer, viewSignIn }
                }
            };
        }

        private void e_shareFile()
        {
            // The subscription is keyed to this page. Each "ShareFile" message carries a URL that
            // is opened in the system browser.
            MessagingCenter.Subscribe<object, string>(this, "ShareFile", async (sender, arg) =>
            {
                await Browser.OpenAsync(arg);
            });
        }


        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        // The handlers below belong to another program (CurrentApp, DicomClient, SDCore) and clash
        // with those of LoginPage.xaml.cs and LoginPage.2.xaml.cs, which this layout is wired to.
#if SDCORE_APP
        #region Events

        void BtnConnect_Clicked(object sender, EventArgs e)
        {
            // Empty or whitespace-only input does nothing. This handler also runs when the entry's
            // Completed event fires.
            if (!string.IsNullOrWhiteSpace(txtServerUrl.Text))
            {
                CurrentApp.CurrentClient.NoneSecured = false;
                if (txtServerUrl.Text.Contains(CurrentApp.HttpsPrefix))
                {
                    CurrentApp.CurrentClient.NoneSecured = true;
                }

                SDCore(CurrentApp.CurrentClient.NoneSecured ? txtServerUrl.Text : string.Concat("https://", txtServerUrl.Text));
            }
        }


        async void SDCore(string serverUrl)
        {
            // The text is cleared because the indicator shares the button's grid cell; the empty
            // button lets the spinner show in its place.
            btnConnect.Text = "";
            btnConnectIndicator.IsVisible = true;
            var result = false;
            string serverMessage;
            try
            {
                result = await CurrentApp.CurrentClient.ConnectSDCore(serverUrl, txtServerUrl.Text);
            }
            catch (HttpRequestException ex)
            {
                // The "No such host is known" resolver message is shown as a readable address
                // error; any other HTTP error text is shown as it is.
                serverMessage = ex.Message.Contains("No such host is known")
                    ? "Invalid server address"
                    : ex.Message;
                await WindowUtility.DisplayAlert("Alert", serverMessage, "Ok");
            }
            catch (Exception ex)
            {
                serverMessage = ex.Message;
                await WindowUtility.DisplayAlert("Alert", serverMessage, "Ok");
            }

            // result stays false when either catch runs, so a thrown error and a plain false
            // return both reset the button and stop here.
            if (!result)
            {
                btnConnectIndicator.IsVisible = false;
                btnConnect.Text = "Connect";
                return;
            }

            // NoneSecured is worked out again from the typed text by the same rule as in
            // BtnConnect_Clicked. The SignalR connect and the alert wording below both depend on
            // it.
            CurrentApp.CurrentClient.NoneSecured = txtServerUrl.Text.Contains(CurrentApp.HttpsPrefix);
            var connectResult = await CurrentApp.CurrentClient.ConnectSignalR(serverUrl);
            btnConnectIndicator.IsVisible = false;
            if (!connectResult)
            {
                // The alert names the scheme that was tried: HttpsPrefix by default, HttpPrefix
                // when NoneSecured is set.
                string message = CurrentApp.HttpsPrefix;
                if (CurrentApp.CurrentClient.NoneSecured)
                {
                    message = CurrentApp.HttpPrefix;
                }
                await WindowUtility.DisplayAlert("Alert", $"SignalR was not able to connect using {message}. Please contact administrator and give them this IP address to add to the exception. Then try again.\r\nMessage: {CurrentApp.CurrentClient.EndPoint}", "OK");
                btnConnect.Text = "Connect";
                return;
            }
            CurrentApp.LoginPageData.ServerUrl = serverUrl;
            btnConnect.Text = "Connect";
            // The connect view stops taking input before its fade starts, so taps during the 150
            // ms animation cannot start a second connect.
            viewConnectServer.InputTransparent = true;
            await viewConnectServer.AnimateFade(false, 0, 150);
            await viewSignIn.AnimateFade(true, 1, 150);
            // The sign-in view takes input only once its fade-in has finished. The connect view is
            // hidden last, after it is fully transparent.
            viewSignIn.InputTransparent = false;
            viewConnectServer.IsVisible = false;
            txtUsername.Text = "";
            txtPassword.Text = "";

            lblUsername.Text = CurrentApp.CurrentLanguageString.lblUsername;
            lblPassword.Text = CurrentApp.CurrentLanguageString.lblPassword;
            btnSignIn.Text = CurrentApp.CurrentLanguageString.btnSignIn;
            lblSignInAccount.Text = CurrentApp.CurrentLanguageString.lblSignInAccount;
            // An installed version of "2.3" is shown as "v2.3.0".
            lblVersion.Text = $"v{CrossLatestVersion.Current.InstalledVersionNumber}.0";
        }

        void BtnBookmarks_Clicked(object sender, EventArgs e)
        {
            PopupNavigation.Instance.PushAsync(new DSLibrariesPage());
        }

        async void SelectedIntance(StudyThumbnailModel selectedImage)
        {
            btnSignInIndicator.IsVisible = true;
            btnSignIn.Text = "";
            // Any pending signing-in timer is disposed before a new attempt starts.
            CurrentApp.SigningInTimer?.Dispose();
            // The study keys are saved before the branch, so both paths leave the same selection
            // in preferences.
            Preference.Set(Constants.STUDY_INSTANCE_UID_PREF_KEY, selectedImage.StudyInstanceUID);
            Preference.Set(Constants.STUDY_ID_PREF_KEY, selectedImage.ID);
            Preference.Set(Constants.PROTOCOL_NAME_PREF_KEY, selectedImage.ProtocolName);
            switch (selectedImage.AssignmentStatus)
            {
                case SDCoreClient.SecondaryCapture:
                    CurrentApp.NotDICOM = true;
                    var currentArray = await CustomFileManager.ReadSecondaryImages();
                    // Clear followed by AddRange replaces the list contents rather than appending
                    // to them.
                    CurrentApp.CurrentClient.CurrentStudy.Clear();
                    CurrentApp.CurrentClient.CurrentStudy.AddRange(currentArray);
                    var archiveArray = await CustomFileManager.ReadSecondaryImages(true);
                    CurrentApp.ArchievedStudies.Clear();
                    CurrentApp.ArchievedStudies.AddRange(archiveArray);
                    CurrentApp.ContextMenu = null;
                    break;
                case "UIDMODIFIED":
                default:
                    CurrentApp.NotDICOM = false;
                    CurrentApp.packageQualifier = selectedImage.StudyInstanceUID;

                    // Stored preference data is loaded only when no patient ID is present yet.
                    if (string.IsNullOrEmpty(CurrentApp.PointCareData.PatientID))
                    {
                        await CurrentApp.GetPrefData();
                    }

                    // A new client built from the stored user and password replaces the current
                    // one before the host is connected again.
                    CurrentApp.CurrentClient =
                        new DicomClient(HelperMethods.GetPrefUser(), HelperMethods.GetPrefPassword());
                    var ifSuccess = await CurrentApp.CurrentClient.ConnectSDCore(CurrentApp.LoginPageData.Host,
                        CurrentApp.LoginPageData.Host);
                    if (!ifSuccess)
                    {
                        ErrorHelper.LogError("Connecting to SD CORE FAILED!!!" + CurrentApp.LoginPageData.Host);
                        btnSignInIndicator.IsVisible = false;
                        btnSignIn.Text = "Sign In";
                        return;
                    }

                    var itemArray = await CurrentApp.ReadPreferenceContent(selectedImage.Series);
                    CurrentApp.CurrentClient.CurrentStudy.Clear();
                    CurrentApp.CurrentClient.CurrentStudy.AddRange(itemArray);
                    var archived = await ArchiveFileManager.ReadPreferenceContent(selectedImage.Series);
                    CurrentApp.ArchievedStudies.Clear();
                    CurrentApp.ArchievedStudies.AddRange(archived);
                    // The download list holds archived items first, then current ones.
                    CurrentApp.ToDownloadImages.Clear();
                    CurrentApp.ToDownloadImages.AddRange(archived);
                    CurrentApp.ToDownloadImages.AddRange(itemArray);
                    CurrentApp.ContextMenu = null;
                    break;
            }

            btnSignInIndicator.IsVisible = false;
            btnSignIn.Text = "Sign In";
            await Login();
        }

        async Task Login()
        {
            // On success the entry fields are cleared. The saved credentials come from
            // CurrentApp.LoginPageData, not from the fields.
            if (await LoginStudy(txtUsername.Text, txtPassword.Text, txtServerUrl.Text))
            {
                txtUsername.Text = "";
                txtPassword.Text = "";
                await viewSignIn.AnimateFade(false, 0, 0);
                PasswordUtility.SaveCredentials(CurrentApp.LoginPageData.Username, CurrentApp.LoginPageData.Password,
                    CurrentApp.LoginPageData.ServerUrl, CurrentApp.LoginPageData.DentrixDentalForceRedirect,
                    CurrentApp.ExecutablePath, CurrentApp.FileProcessingLocation);
            }
        }

        async void BtnSignIn_Clicked(object sender, EventArgs e)
        {
            btnSignInIndicator.IsVisible = true;
            btnSignIn.Text = "";
            // Any pending signing-in timer is disposed before a new attempt starts.
            CurrentApp.SigningInTimer?.Dispose();
            try
            {
                // Each sign-in attempt builds a new client from the entered credentials and replaces
                // any earlier one.
                CurrentApp.CurrentClient =
                    new DicomClient(txtUsername.Text, txtPassword.Text);
                var ifSuccess = await CurrentApp.CurrentClient.ConnectSDCore(CurrentApp.LoginPageData.Host,
                    CurrentApp.LoginPageData.Host);
                var isMetaDataInit = await SDCoreClient.InitASDSServiceUri(CurrentApp.LoginPageData.Host);
                if (!ifSuccess)
                {
                    ErrorHelper.LogError("Connecting to SD CORE FAILED!!!" + CurrentApp.LoginPageData.Host);
                    btnSignInIndicator.IsVisible = false;
                    btnSignIn.Text = "Sign In";
                    return;
                }

                var isLogin = await LoginStudy(txtUsername.Text, txtPassword.Text, txtServerUrl.Text);
                if (isLogin != true)
                {
                    btnSignInIndicator.IsVisible = false;
                    btnSignIn.Text = "Sign In";
                    return;
                }
                else
                {
                    // Login-specific preferences are loaded only after LoginStudy returns true.
                    await CurrentApp.GetPrefDataForLogin(txtUsername.Text);
                }

                btnSignInIndicator.IsVisible = false;
                btnSignIn.Text = "Sign In";
                await Login();
            }
            catch (Exception ex)
            {
                // A failed request is shown as SDCore shows a failed connect, and the button is
                // restored.
                await WindowUtility.DisplayAlert("Alert", ex.Message, "Ok");
                btnSignInIndicator.IsVisible = false;
                btnSignIn.Text = "Sign In";
            }
        }

        async void BtnCloseBanner_Clicked(object sender, EventArgs e)
        {
            // The banner fades out over 400 ms.
            await LoginBanner.AnimateFade(false, 0, 400);
        }

        void BtnLanguage_Clicked(object sender, EventArgs e)
        {
            ArchievedStudiesPopup.ShowArchievedStudies();
        }

        void AgreementLink_TappedAsync(object sender, EventArgs e)
        {
            WindowUtility.OpenWebLink(sender, new[]
                {"https://www.imaging-portal.example/privacy-policy", CurrentApp.CurrentLanguageString.lblTitle});
        }

        void OnAgreementAcceptChanged(object sender, CheckedChangedEventArgs e)
        {
            // The sign-in button is enabled only while the agreement box is checked.
            if (e.Value)
                btnSignIn.IsEnabled = true;
            else if (!e.Value)
                btnSignIn.IsEnabled = false;
        }

        #endregion
#endif
    }
}
