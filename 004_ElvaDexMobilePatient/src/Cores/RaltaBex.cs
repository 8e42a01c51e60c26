using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Plugin.Fingerprint;
using SkiaSharp;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Pages;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Cores
{
    /// <summary>
    /// Settings and state of the Patient app. The branding values below are defaults; the app's
    /// start (MainActivity) sets the server, the client id and any branding it changes.
    /// </summary>
    public class RaltaBex
    {
        /// <summary>
        /// Name of application
        /// </summary>
        public static string ApplicationName = "ElvaDex Patient";

        /// <summary>
        /// Name of the clinic, shown in the welcome dialog
        /// </summary>
        public static string ClientName = "ElvaDex";

        private static string _elvaDexServer;
        private static string _clientId;

        /// <summary>
        /// Address of the server in use. Until one is chosen it is the platform value.
        /// </summary>
        public static string ElvaDexServer
        {
            get => _elvaDexServer ?? ElvaDexServerTemp;
            set => _elvaDexServer = value;
        }

        /// <summary>
        /// Address of the platform server; Login starts from it on every sign-in
        /// </summary>
        public static string ElvaDexServerTemp { get; set; }

        /// <summary>
        /// Identifies the client. Until one is chosen it is the platform value.
        /// </summary>
        public static string ClientId
        {
            get => _clientId ?? ClientIdTemp;
            set => _clientId = value;
        }

        public static string ClientIdTemp { get; set; }

        public static string ApplicationVersion
        {
            get
            {
                var systemService = DependencyService.Get<ISystemService>();
                try
                {
                    return LoginPageResources.VersionLabel + ": " + systemService.Version();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Values the server sends for this client (MFA, help centre, banners…)
        /// </summary>
        public static EnvironmentValues EnvironmentValues { get; set; }

        /// <summary>
        /// Help centre used when the server names none
        /// </summary>
        public static string DefaultHelpCenterUrl { get; set; }

        /// <summary>
        /// The signed-in user
        /// </summary>
        public static User CurrentUser { get; set; }

        /// <summary>
        /// Holds the global session manager
        /// </summary>
        public static SessionManager SessionManager { get; set; }

        /// <summary>
        /// Static login page
        /// </summary>
        public static LoginPage LoginPage { get; set; }

        /// <summary>
        /// Language Settings
        /// </summary>
        public static Language Language
        {
            get
            {
                var language = DependencyService.Get<ISettingsService>().GetString(SettingsEnum.Language);
                if (!string.IsNullOrEmpty(language))
                {
                    return LanguageManger.GetLanguage(language);
                }
                else
                {
                    return LanguageManger.GetDefaultLanguage();
                }
            }
            set
            {
                DependencyService.Get<ISettingsService>().SetString(SettingsEnum.Language, value.CultureName);
            }
        }

        /// <summary>
        /// Tells if the locale selector is enabled or not
        /// </summary>
        public static bool LocaleSelector = true;

        public static bool PromptLoginOnResume { get; set; }

        public static bool BypassLoginOnResume { get; set; }

        /// <summary>
        /// Should the pin page push to main
        /// </summary>
        public static bool PinPagePushMain { get; set; }

        /// <summary>
        /// Controls whether tokens are stored on the device
        /// </summary>
        public static bool StoreSession { get; set; } = true;

        /// <summary>
        /// Push notification token of this device, sent to the server after sign-in
        /// </summary>
        public static string DeviceToken { get; set; }

        /// <summary>
        /// Rest Client timeout value in millisecond
        /// </summary>
        public static int Timeout = 30000;

        /// <summary>
        /// Max number of concurrent image download threads
        /// </summary>
        public static int MaxDownloadThreads = 10;

        public static bool OverrideCertificate { get; set; }

        /// <summary>
        /// Package name for android
        /// </summary>
        public static string PackageName = "com.peltator.elvadex.mobile.patient";

        /// <summary>
        /// User agent the app sends with its requests; the app's start may set another
        /// </summary>
        public static string UserAgent { get; set; } = "ElvaDex.Mobile.Patient";

        public static string AndroidSecret { get; set; }

        public static string IosSecret { get; set; }

        /// <summary>
        /// Features of this build
        /// </summary>
        public static bool SharingAllowed = true;
        public static bool ShowReportButton = true;
        public static bool ViewAttachments = true;
        public static bool ViewReportAttachments = true;
        public static bool ShowShareCodeButton = true;
        public static bool ShowBookingButton = true;
        public static bool ShowDiagnosticWarning = false;

        /// <summary>
        /// Booking happens on an outside page instead of the server's booking app
        /// </summary>
        public static bool ExternalBookingEnabled = false;
        public static string ExternalBookingPage { get; set; }

        /// <summary>
        /// Resource key (LoginPageResources) of the booking button text, if it differs
        /// </summary>
        public static string BookingButtonText { get; set; }

        /// <summary>
        /// Link of the reactivation page, from the server's restricted access answer
        /// </summary>
        public static string RestrictedAccessPaymentURL { get; set; }

        /// <summary>
        /// The welcome dialog for clinics outside the country, with its delays
        /// </summary>
        public static bool DisplayOutsideCountryClinicInfo = true;
        public static int ActivationSmsDelayInSecond = 3600;
        public static int ReportDelayInDay = 2;

        /// <summary>
        /// Login page look
        /// </summary>
        public static bool UseBackgroundLandingImage = false;
        public static bool BackgroundOverlayIsVisible = true;
        public static Color BackgroundOverlayColor = Color.Black;
        public static double BackgroundOverlayOpacity = .6;
        public static bool LandingPageImageIsVisible = true;
        public static double LogoHeight = 100;
        public static Color NavigationBarColor = Color.FromHex("2c3e50");
        public static Color NavigationBarTextColor = Color.White;
        public static Color LoginButtonColor = Color.FromHex("26a69a");
        public static Color LoginButtonTextColor = Color.White;
        public static Color? LoginFieldBackgroundColor;
        public static Color LoginLabelColor = Color.White;
        public static Color LoginPlaceHolderTextColor = Color.LightGray;
        public static Color LandingLinkTextcolor = Color.White;
        public static bool LoginBorder = false;
        public static Color LoginBorderColor = Color.Black;
        public static Color QuickShareButtonColor = Color.FromHex("3498db");
        public static Color QuickShareButtonTextColor = Color.White;
        public static Color QuickShareButtonBorderColor = Color.White;
        public static Color BookingButtonColor = Color.FromHex("339966");
        public static Color BookingButtonTextColor = Color.White;
        public static Color ModalityIconColor = Color.FromHex("3498db");

        /// <summary>
        /// Study page look
        /// </summary>
        public static bool StudyPageUseBackgroundLandingImage = false;
        public static Color StudyPageBackgroundOverlayColor = Color.Black;
        public static double StudyPageBackgroundOverlayOpacity = .6;
        public static Color StudyPageHeaderTextColor = Color.White;
        public static Color StudyPageViewButtonColor = Color.FromHex("3498db");
        public static Color StudyPageShareButtonColor = Color.FromHex("339966");
        public static Color StudyPageReportButtonColor = Color.FromHex("ffcc33");
        public static Color StudyPageAttachmentButtonColor = Color.FromHex("009688");

        /// <summary>
        /// Tells if we are allowed to use signalr or not
        /// </summary>
        public static bool UseSignalr = true;

        public static HubConnection MobileHub { get; set; }

        public static IHubProxy MobileHubProxy { get; set; }

        public static HttpClient Client = new HttpClient();

        /// <summary>
        /// Clears the tokens and sessions
        /// </summary>
        public static void ClearTokens()
        {
            SessionManager = null;
            CurrentUser = null;

            var securityKeyService = DependencyService.Get<ISecurityKeyService>();
            var settingsService = DependencyService.Get<ISettingsService>();
            if (StoreSession)
            {
                securityKeyService.SetAsync(SettingsEnum.AccessToken, string.Empty);
                securityKeyService.SetAsync(SettingsEnum.RefreshToken, string.Empty);
                securityKeyService.SetAsync(SettingsEnum.TokenType, string.Empty);
            }
            securityKeyService.Delete(SettingsEnum.Username);
            securityKeyService.Delete(SettingsEnum.Password);
            securityKeyService.Delete(SettingsEnum.Pin);
            settingsService.SetBool(SettingsEnum.UsePin, false);
            settingsService.SetBool(SettingsEnum.UseFingerprint, false);
        }

        /// <summary>
        /// Downloads with the session's headers; a share code download sends none.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(string url, string shareCode = "")
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (string.IsNullOrWhiteSpace(shareCode))
                {
                    var systemService = DependencyService.Get<ISystemService>();
                    request.Headers.TryAddWithoutValidation("Authorization", SessionManager.SessionID);
                    request.Headers.TryAddWithoutValidation("user-agent", systemService.UserAgent());
                    request.Headers.TryAddWithoutValidation("ClientId", systemService.ClientId());
                }
                using (var response = await Client.SendAsync(request))
                    return await response.Content.ReadAsByteArrayAsync();
            }
        }

        public static async Task<byte[]> DownloadImageAsync(string url, CancellationToken ct, HttpClient client)
        {
            using (var response = await client.GetAsync(url, ct))
                return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task<bool> FingerprintHardwareDetected()
        {
            var settingsService = DependencyService.Get<ISettingsService>();
            var fingerprintAvailableResult = await CrossFingerprint.Current.GetAvailabilityAsync();
            var available = fingerprintAvailableResult == Plugin.Fingerprint.Abstractions.FingerprintAvailability.Available;
            settingsService.SetBool(SettingsEnum.FingerprintHardwareDetected, available);
            return available;
        }

        /// <summary>
        /// Creates the sign on signalR connection. A server without the endpoint fails the start,
        /// which is ignored; a start that hangs is given up after the timeout.
        /// </summary>
        public static void ConnectToSignalR()
        {
            if (UseSignalr)
            {
                try
                {
                    DisconnectFromSignalR();

                    if (SessionManager != null)
                    {
                        var deviceInformation = DependencyService.Get<ISystemService>();
                        MobileHub = new HubConnection(ElvaDexServer);

                        MobileHub.Headers.Add("ClientId", deviceInformation.ClientId());
                        MobileHub.Headers.Add("Authorization", SessionManager.SessionID);
                        MobileHubProxy = MobileHub.CreateHubProxy("mobileHub");

                        MobileHub.Start().Wait();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Disconnect from signalR
        /// </summary>
        public static void DisconnectFromSignalR()
        {
            if (UseSignalr)
            {
                try
                {
                    if (MobileHub != null && MobileHub.State == ConnectionState.Connected)
                        MobileHub.Stop();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Shares the image as a PNG; a page given its navigation (the edit page) is closed first.
        /// </summary>
        public static async Task ShareImage(SKImage image, INavigation navigation = null)
        {
            using (var data = image.Encode(SKEncodedImageFormat.Png, 80))
            {
                if (navigation != null)
                {
                    await navigation.PopModalAsync(true);
                }

                await DependencyService.Get<ISystemService>().Share($"{LabelMessages.SharedFrom} {ApplicationName}",
                    ImageSource.FromStream(data.AsStream));
            }
        }
    }
}
