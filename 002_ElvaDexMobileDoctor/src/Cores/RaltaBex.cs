using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Plugin.Fingerprint;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;
using ElvaDex.Mobile.Doctor.Models.BindingModels.Auth;
using ElvaDex.Mobile.Doctor.Pages;
using ElvaDex.Mobile.Doctor.Renderers.CustomWebView;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Cores
{
    /// <summary>
    /// Static app-wide state: server selection, feature flags, branding, session, and shared HTTP
    /// and SignalR clients. Nothing here is synchronised, so every caller sees and changes the same
    /// values.
    /// </summary>
    public class RaltaBex
    {
        /// <summary>
        /// Name of application
        /// </summary>
        public static string ApplicationName = "Imaging Viewer";

        /// <summary>
        /// Server that serves this app
        /// </summary>
        private static ElvaDexServer _elvaDexServer;

        public static string ElvaDexServerUrl { get; set; }

        /// <summary>
        /// URL and client id that SetServer applies for ordinary usernames; set them before calling
        /// it.
        /// </summary>
        public static string ElvaDexServerUrlTemp { get; set; }

        public static string ClientIdTemp { get; set; }

        /// <summary>
        /// Any error from the system service, including a null service, yields an empty string so
        /// the version label does not fail.
        /// </summary>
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
        /// Bring the selected server from settings
        /// </summary>
        public static ElvaDexServer ElvaDexServer
        {
            // In a generic build the stored URL overrides the cached server's Url on every read.
            // It is applied only when a server object already exists, so a read never creates one.
            get
            {
                // If it is a generic app, then pull the server url from settings
                if (GenericApp)
                {
                    var elvaDexServerUrl = DependencyService.Get<ISettingsService>().GetString(SettingsEnum.ElvaDexServerUrl);

                    // If the url is not null or empty, then pull it for elvadexserver
                    if (!string.IsNullOrEmpty(elvaDexServerUrl) && _elvaDexServer != null)
                    {
                        _elvaDexServer.Url = elvaDexServerUrl;
                    }
                }

                return _elvaDexServer;
            }
            // The URL is persisted only in a generic build and only for a non-null server with a
            // URL. The in-memory value is replaced in every case, including with null.
            set
            {

                // If it is a generic app, then save the server
                if (GenericApp)
                {
                    var autoSensService = DependencyService.Get<ISettingsService>();

                    // Save if the value is not null and url is not empty
                    if (value != null && !string.IsNullOrEmpty(value.Url))
                    {
                        autoSensService.SetString(SettingsEnum.ElvaDexServerUrl, value.Url);
                    }
                }

                _elvaDexServer = value;
            }
        }

        /// <summary>
        /// List of servers to pick from
        /// </summary>
        public static ObservableCollection<ElvaDexServer> ElvaDexServerList 
        {
            // Each read deserialises a fresh collection from settings, so edits to it are kept
            // only once the list is assigned back. An empty setting or unreadable JSON yields an
            // empty list.
            get
            {

                // Bring from settings
                var elvaDexServers = DependencyService.Get<ISettingsService>()
                    .GetString(SettingsEnum.ElvaDexServers);

                // If not null
                if (!string.IsNullOrEmpty(elvaDexServers))
                {
                    // Deserialize
                    try
                    {
                        return JsonConvert.DeserializeObject<ObservableCollection<ElvaDexServer>>(elvaDexServers);
                    }
                    catch
                    {
                        return new ObservableCollection<ElvaDexServer>();
                    }
                }

                return new ObservableCollection<ElvaDexServer>();
            }
            // Serialises the whole list and overwrites the stored value. A null list is stored as
            // the JSON "null", which reads back as null rather than as an empty list.
            set
            {
                // Save multiple to the settings
                var autoSensService = DependencyService.Get<ISettingsService>();

                // Serialize
                var serialized = JsonConvert.SerializeObject(value);

                autoSensService.SetString(SettingsEnum.ElvaDexServers, serialized);
            }
        }

        /// <summary>
        /// Tells the system what the minimum version of ElvaDex is supported by the mobile app
        /// </summary>
        public static string ElvaDexSupportedVersion { get; set; }

        /// <summary>
        /// Checks if the server version is supported by the system
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public static bool ElvaDexSupported(ElvaDexServer server)
        {
            // A missing server version counts as unsupported. Version.Parse throws on a malformed
            // server version or on an unset ElvaDexSupportedVersion. For example, "5.2" >= "5.1.0"
            // holds because the minor part decides.
            return !string.IsNullOrEmpty(server.Version) && 
                   Version.Parse(server.Version) >=
                   Version.Parse(ElvaDexSupportedVersion);
        }
        /// <summary>
        /// Identifies the client
        /// </summary>
        public static string ClientId{ get; set; }

        /// <summary>
        /// Checks if Prompt login on resume
        /// </summary>
        public static bool PromptLoginOnResume { get; set; }

        /// <summary>
        /// Bypass login on resume
        /// </summary>
        public static bool BypassLoginOnResume { get; set; }

        /// <summary>
        /// Tells if the locale selector is enabled or not
        /// </summary>
        public static bool LocaleSelectorEnabled { get; set; }

        /// <summary>
        /// Tells the application that it is a generic build
        /// </summary>
        public static bool GenericApp { get; set; }


        /// <summary>
        /// Controls how to store sessions, in our builds, we default to store sessions. In our generic apps, we do not store sessions by default.
        /// </summary>
        public static bool StoreSession { get; set; } = true;

        /// <summary>
        /// Language Settings
        /// </summary>
        public static Language Language
        {
            // Reads the saved culture name on every access, and returns the default language when
            // nothing is saved. The setter stores only CultureName and throws on a null value.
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
                var autoSensService = DependencyService.Get<ISettingsService>();

                autoSensService.SetString(SettingsEnum.Language, value.CultureName);
            }
        }

        /// <summary>
        /// ADFS Login should be redirected to web view
        /// </summary>
        public static bool AdfsLogin { get; set; }

        /// <summary>
        /// ADFS Webview
        /// </summary>
        public static ZedWebView AdfsWebView { get; set; }

        /// <summary>
        /// Allow StudySorting By Date and MRN
        /// </summary>
        public static bool StudySorting { get; set; }

        /// <summary>
        /// User can view images
        ///</summary>
        public static bool ViewImages { get; set; }

        /// <summary>
        /// User can view reports
        ///</summary>
        public static bool ViewReports { get; set; }

        /// <summary>
        /// User can view attachments
        /// </summary>
        public static bool ViewAttachments { get; set; }

        /// <summary>
        /// User can view report attachments
        /// </summary>
        public static bool ViewReportAttachments { get; set; }

        /// <summary>
        /// User can search for studies
        /// </summary>
        public static bool StudySearchAllowed { get; set; }

        /// <summary>
        /// User can share studies
        /// </summary>
        public static bool StudySharingAllowed { get; set; }

        /// <summary>
        /// User can share studies with another user
        /// </summary>
        public static bool ShareStudiesWithAnotherUser { get; set; }

        /// <summary>
        /// Tells if the login border is shown
        /// </summary>
        public static bool LoginBorder = false;

        /// <summary>
        /// What color the login border must be
        /// </summary>
        public static Color LoginBorderColor = Color.Black;

        /// <summary>
        /// Tells if the search button of login page is pressed
        /// </summary>
        public static bool SearchPressed { get; set; }

        /// <summary>
        /// Current Image Page
        /// </summary>
        public static ImagePage ImagePage { get; set; }

        /// <summary>
        /// Holds the global session manager
        /// </summary>
        public static SessionManager SessionManager { get; set; }


        /// <summary>
        /// Indication to override certificate
        /// </summary>
        public static bool OverrideCertificate { get; set; }

        /// <summary>
        /// List of Fields to show in Advanced Search
        /// </summary>
        public static StudySearchFieldConfiguration StudySearchFieldConfiguration { get; set; }
        
        /// <summary>
        /// The current study search object
        /// </summary>
        public static StudySearchBindingModel StudySearch { get; set; }
        /// <summary>
        /// Static login page
        /// </summary>
        public static LoginPage LoginPage { get; set; }

        /// <summary>
        /// Should the pin page push to main
        /// </summary>
        public static bool PinPagePushMain { get; set; }

        /// <summary>
        /// Rest Client timeout value for auth in millisecond
        /// </summary>
        public static int RestClientTimeout = 30000; // 30 seconds

        /// <summary>
        /// Max number of concurrent image download threads
        /// </summary>
        public static int MaxDownloadThreads = 10;

        /// <summary>
        /// Current Concurrent image download thread counter. ( when the user pulls to refresh for more downloads, this number is current )
        /// </summary>
        public static int CurrentDownloadThreads { get; set; }

        /// <summary>
        /// The DOB 
        /// </summary>
        public static string DateOfBirthShareValidation { get; set; }

        /// <summary>
        /// Key chain service Id For iOS
        /// </summary>
        public static string KeyChainServiceId = "ElvaDex";

        /// <summary>
        /// Key chain key for Android
        /// </summary>
        public static string KeyChainKey = "KEYCHAIN_KEY_PLACEHOLDER";

        /// <summary>
        /// Package name for android
        /// </summary>
        public static string PackageName = "com.peltator.elvadex.mobile.forms";

        /// <summary>
        /// Android secret key
        /// </summary>
        public static string AndroidSecret { get; set; }

        /// <summary>
        /// Ios secret key
        /// </summary>
        public static string IosSecret { get; set; }

        /// <summary>
        /// NavigationBar Color
        /// </summary>
        public static Color NavigationBarColor = Color.FromHex("2c3e50");

        /// <summary>
        /// NavigationBar Text Color
        /// </summary>
        public static Color NavigationBarTextColor = Color.White;

        /// <summary>
        /// Login Button Color
        /// </summary>
        public static Color LoginButtonColor = Color.FromHex("26a69a");

        /// <summary>
        /// Login Button Text Color
        /// </summary>
        public static Color LoginButtonTextColor = Color.White;

        /// <summary>
        /// This is the field background color
        /// </summary>
        public static Color? LoginFieldBackgroundColor;

        /// <summary>
        /// Indicate if landing page image should be shown or not
        /// </summary>
        public static bool LandingPageImageIsVisible = true;

        /// <summary>
        /// Background color overlay to set on the StudyPage for the photo
        /// </summary>
        public static Color StudyPageBackgroundOverlayColor = Color.Black;

        /// <summary>
        /// Background color overlay opacity (alpha) to set on the StudyPage for the photo
        /// </summary>
        public static float StudyPageBackgroundOverlayOpacity = .6f;

        /// <summary>
        /// Background image of header to set on the StudyPage behind the patient images 'logo.png'
        /// This image file should exist in an embedded resource folder named 'Images', and be included in the iOS and Android asset buildAction resource group.
        /// </summary>
        public static string StudyPageHeaderBackground = "logo.png";

        /// <summary>
        /// Header text color
        /// </summary>
        public static Color StudyPageHeaderTextColor = Color.White;

        /// <summary>
        /// View button color  on the StudyPage
        /// </summary>
        public static Color StudyPageViewButtonColor = Color.FromHex("3498db");

        /// <summary>
        /// Share button color on StudyPage
        /// </summary>
        public static Color StudyPageShareButtonColor = Color.FromHex("339966");

        /// <summary>
        /// Report button color on StudyPage
        /// </summary>
        public static Color StudyPageReportButtonColor = Color.FromHex("ffcc33");

        /// <summary>
        /// Attachment button color on StudyPage
        /// </summary>
        public static Color StudyPageAttachmentButtonColor = Color.FromHex("009688");

        /// <summary>
        /// Tells if the user can share reports
        /// </summary>
        public static bool ReportSharingAllowed { get; set; }

        /// <summary>
        /// This will tell share image screen the color for the share button where they generate their share url
        /// </summary>
        public static Color GenerateShareButtonColor = Color.FromHex("#3498db");

        /// <summary>
        /// Tells if we need to show diagnostic warning on the image app
        /// </summary>
        public static bool ShowDiagnosticWarning = false;

        /// <summary>
        /// Tells if the footer is displayed
        /// </summary>
        public static bool DisplayFooter { get; set; }

 
        /// <summary>
        /// Tells if we are allowed to use signalr or not
        /// </summary>
        public static bool UseSignalr = true;

        /// <summary>
        /// ConnectToSignalR replaces MobileHub and its proxy together; the proxy targets the hub
        /// named "mobileHub".
        /// </summary>
        public static HubConnection MobileHub { get; set; }

        public static IHubProxy MobileHubProxy { get; set; }

        /// <summary>
        /// One HttpClient is shared by the first DownloadImageAsync overload. Headers set there
        /// stay on the client and apply to every later request made through it.
        /// </summary>
        public static HttpClient Client = new HttpClient();

        /// <summary>
        /// Clears the tokens and sessions
        /// </summary>
        public static void ClearTokens()
        {
            // clear the sessions
            SessionManager = null;
            StudySearch = null;

            var securityKeyService = DependencyService.Get<ISecurityKeyService>();
            var settingsService = DependencyService.Get<ISettingsService>();
            // Clear the current sessions
            if (StoreSession)
            {
                // Token values are blanked only when sessions are stored, and the SetAsync tasks
                // are not awaited before returning. Username, password and PIN are deleted in
                // every case, and PIN and fingerprint unlock are switched off.
                securityKeyService.SetAsync(SettingsEnum.AccessToken, string.Empty);
                securityKeyService.SetAsync(SettingsEnum.RefreshToken, string.Empty);
                securityKeyService.SetAsync(SettingsEnum.TokenType, string.Empty);
                securityKeyService.SetAsync(SettingsEnum.TokenType, string.Empty);
            }
            securityKeyService.Delete(SettingsEnum.Username);
            securityKeyService.Delete(SettingsEnum.Password);
            securityKeyService.Delete(SettingsEnum.Pin);
            settingsService.SetBool(SettingsEnum.UsePin, false);
            settingsService.SetBool(SettingsEnum.UseFingerprint, false);
        }



        /// <summary>
        /// With no share code the shared client gets the session token and user agent, so
        /// SessionManager must be set. With a share code the headers from the previous call stay in
        /// place. The body is returned whatever the status code.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(string url, string shareCode = "")
        {
            var systemService = DependencyService.Get<ISystemService>();
            if (string.IsNullOrWhiteSpace(shareCode))
            {
                // Clearing first drops headers left by an earlier call before the token is added
                // again.
                Client.DefaultRequestHeaders.Clear();
                Client.DefaultRequestHeaders.Add("Authorization",
                    string.Format("{0} {1}", SessionManager.TokenType, SessionManager.SessionID));
                Client.DefaultRequestHeaders.Add("user-agent", systemService.UserAgent());
            }
            using (var response = await Client.GetAsync(url))
                return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Uses the caller's client and headers as they are. Cancelling ct ends the request with an
        /// OperationCanceledException.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(string url, CancellationToken ct, HttpClient client)
        {
            using (var response = await client.GetAsync(url, ct))
                return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Writes the result to settings on every call, so the stored flag follows the latest
        /// check. Any availability other than Available counts as no hardware.
        /// </summary>
        public static async Task<bool> FingerprintHardwareDetected()
        {
            var settingsService = DependencyService.Get<ISettingsService>();
            var fingerprintAvailableResult = await CrossFingerprint.Current.GetAvailabilityAsync();
            if (fingerprintAvailableResult == Plugin.Fingerprint.Abstractions.FingerprintAvailability.Available)
            {
                settingsService.SetBool(SettingsEnum.FingerprintHardwareDetected, true);
                return true;
            }
            else
            {
                settingsService.SetBool(SettingsEnum.FingerprintHardwareDetected, false);
                return false;
            }
        }

        /// <summary>
        /// Creates the sign on signalR connection
        /// </summary>
        public static void ConnectToSignalR()
        {
            if (UseSignalr)
            {
                try
                {
                    // Stops any running connection before it is replaced. Without a session no new
                    // hub is made, and MobileHub keeps referring to the disposed connection.
                    DisconnectFromSignalR();
                    // The connection replaced below is released, not only stopped.
                    MobileHub?.Dispose();

                    if (SessionManager != null)
                    {
                        var deviceInformation = DependencyService.Get<ISystemService>();
                        MobileHub =
                            new HubConnection(ElvaDexServer.Url);

                        MobileHub.Headers.Add("ClientId", deviceInformation.ClientId());
                        // The hub receives the bare session ID as Authorization, without the token
                        // type that image downloads prefix.
                        MobileHub.Headers.Add("Authorization", SessionManager.SessionID);
                        MobileHubProxy = MobileHub.CreateHubProxy("mobileHub");

                        // Blocks until the hub has started. Every failure here, including a null
                        // ElvaDexServer, is swallowed, so callers cannot tell whether the
                        // connection is up.
                        MobileHub.Start().Wait();
                    }
                }

                // ReSharper disable once EmptyGeneralCatchClause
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
                    // Only a connected hub is stopped; a hub in any other state is left as it is,
                    // and errors are ignored.
                    if (MobileHub != null && MobileHub.State == ConnectionState.Connected)
                        MobileHub.Stop();
                }

                // ReSharper disable once EmptyGeneralCatchClause
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The modal is closed before the share sheet is shown, and the encoded PNG stream stays
        /// open until sharing returns. Logging errors are ignored so they never block the share.
        /// </summary>
        public static async Task ShareImage(Series series, SKImage image, INavigation navigation)
        {
            using (var data = image.Encode(SKEncodedImageFormat.Png, 80))
            {
                if (navigation != null)
                {
                    await navigation.PopModalAsync(true);
                }

                await DependencyService.Get<ISystemService>().Share($"{LabelMessages.SharedFrom} {ElvaDexServer.Name}",
                ImageSource.FromStream(data.AsStream));

                try
                {
                    await DependencyService.Get<ILogsService>().LogAccess(new LogsBindingModel()
                    {
                        StudyGuid = series.Study.GUID,
                        ActivityType = IpActivityTypeEnum.ApiShareImage
                    });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Features enabled for the user
        /// </summary>
        public static UserFeatures UserFeatures
        {
            get
            {
                return _userFeatures;
            }
            // Copies each feature into its matching static flag, and the flags change only on the
            // next assignment. A null value throws after the field has already been set.
            set
            {
                _userFeatures = value;

                StudySearchAllowed = _userFeatures.StudySearch;
                StudySharingAllowed = _userFeatures.StudyShare;
                ViewImages = _userFeatures.ViewImages;
                ViewReports = _userFeatures.ViewReports;
                ViewAttachments = _userFeatures.ViewAttachments;
                ViewReportAttachments = _userFeatures.ViewReportAttachments;
                ReportSharingAllowed = _userFeatures.ReportShare;
                ShareStudiesWithAnotherUser = _userFeatures.ShareStudiesWithAnotherUser;
            }
        }

        private static UserFeatures _userFeatures;

        /// <summary>
        /// Sets the server to use
        /// </summary>
        /// <param name="username"></param>
        /// <param name="getFromSettings"></param>
        public static void SetServer(string username, bool getFromSettings = false)
        {
            // If the server is coming from settings and username is null
            if (getFromSettings && string.IsNullOrEmpty(username))
            {
                // When asked to, an empty username is taken from settings.
                username = DependencyService.Get<ISettingsService>().GetString(SettingsEnum.Username);
            }

            // Check if the user should be logged in with preview
            if (username != null && !string.IsNullOrEmpty(username) && username.ToLower().EndsWith("@dev", StringComparison.Ordinal))
            {
                ElvaDexServerUrl = "https://doctor03.server.example/";
                ClientId= "CLIENT_ID_PLACEHOLDER";
            }
            else if (username != null && !string.IsNullOrEmpty(username) && username.ToLower().EndsWith("@devmfa", StringComparison.Ordinal))
            {
                ElvaDexServerUrl = "https://mfa-dr.server.example";
                ClientId= "CLIENT_ID_PLACEHOLDER";
            }
            else
            {
                // At this point assign this to the Elvadex server
                ElvaDexServerUrl = ElvaDexServerUrlTemp;
                ClientId = ClientIdTemp;
            }


            // Only the first assignment goes through the setter and so persists the URL in a
            // generic build. Updating an existing server changes it in memory only, and the next
            // read in a generic build restores the stored URL.
            if (ElvaDexServer == null)
            {
                ElvaDexServer = new ElvaDexServer()
                {
                    Name = ApplicationName,
                    Url = ElvaDexServerUrl
                };
            }
            else
            {
                ElvaDexServer.Name = ApplicationName;
                ElvaDexServer.Url = ElvaDexServerUrl;
            }
        }

        /// <summary>
        /// Strips the same suffixes that SetServer checks, compared case-insensitively, so
        /// "user@DEV" becomes "user". Null and other names are returned unchanged.
        /// </summary>
        public static string CleanUsername(string username)
        {
            if (!string.IsNullOrEmpty(username) && username.ToLower().EndsWith("@dev", StringComparison.Ordinal))
            {
                // remove @dev suffix
                username = username.Substring(0, username.Length - 4);

                return username;
            }
            else if (!string.IsNullOrEmpty(username) && username.ToLower().EndsWith("@devmfa", StringComparison.Ordinal))
            {
                // remove @devmfa suffix
                username = username.Substring(0, username.Length - 7);

                return username;
            }

            return username;
        }

        /// <summary>
        /// A server certificate is accepted only when the platform reports no SSL policy errors.
        /// Each call builds a new handler and client, which the caller owns, starting with no
        /// default headers.
        /// </summary>
        public static HttpClient CreateHttpClientWithCustomValidation()
        {
            HttpClientHandler handler = new HttpClientHandler();

            handler.ServerCertificateCustomValidationCallback += (HttpRequestMessage sender,
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
                System.Security.Cryptography.X509Certificates.X509Chain chaun,
                System.Net.Security.SslPolicyErrors ssPolicyError) =>
            {
                return ssPolicyError == System.Net.Security.SslPolicyErrors.None;
            };

            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Clear();
            return client;
        }

        /// <summary>
        /// User agent the app sends with its image requests, set by the app's start
        /// </summary>
        public static string UserAgent { get; set; }

    }
}
