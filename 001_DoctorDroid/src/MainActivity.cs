/*
 * Starts the Android app: it initializes the platform libraries, registers the Android
 * implementations of the shared service interfaces, and copies the build's server and client
 * settings from a bundled JSON asset into the static RaltaBex. Only after that does it hand
 * control to the shared App. The order matters. Xamarin.Essentials, Forms and the dialog library
 * are initialized before anything uses them. Every service registration and setting is in place
 * before App is constructed, so whatever App resolves or reads while starting is already there.
 */
using System.IO;
using Acr.UserDialogs;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ElvaDex.Mobile.Doctor;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Interfaces;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Droid;
using ElvaDex.Mobile.Doctor.Droid.CustomComponents;
using ElvaDex.Mobile.Doctor.Droid.Services;

namespace Doctor.Droid
{
    /// <summary>
    /// Handling ScreenSize and Orientation here means Android keeps this activity alive on rotation
    /// instead of recreating it, so OnCreate does not run again and the setup below happens once.
    /// </summary>
    [Activity(Label = "Imaging Viewer", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            UserDialogs.Init(this);

            // Each registration binds an interface to its Android class; DependencyService.Get for
            // that interface later returns an instance of the class named here.
            DependencyService.Register<IAttachmentService, AttachmentService>();
            DependencyService.Register<IAuthenticationService, AuthenticationService>();
            DependencyService.Register<IEnvironmentsService, EnvironmentsService>();
            DependencyService.Register<ILocaliseService, LocaliseService>();
            DependencyService.Register<ILogsService, LogsService>();
            DependencyService.Register<IPropertiesService, PropertiesService>();
            DependencyService.Register<IReportService, ReportService>();
            // The full name selects the Droid SettingsService for ISettingsService.
            DependencyService.Register<ISettingsService, ElvaDex.Mobile.Doctor.Droid.Services.SettingsService>();
            DependencyService.Register<IStudiesService, StudiesService>();
            DependencyService.Register<ISystemService, SystemService>();
            DependencyService.Register<IUserService, UserService>();
            DependencyService.Register<IAlert, DroidAlert>();
            DependencyService.Register<ISessionService, SessionService>();
            DependencyService.Register<ISecurityKeyService, ElvaDex.Mobile.Doctor.Services.SecurityKeyService>();

            // The build's branding: which server and client this app is made for.
            using (var reader = new StreamReader(Assets.Open("DoctorSettings.json")))
            {
                var settings = JObject.Parse(reader.ReadToEnd());
                // The assignment chains right to left, so the current and Temp values start equal;
                // ApiService falls back to ElvaDexServerUrlTemp when no server object with a Url
                // is set.
                RaltaBex.ElvaDexServerUrl = RaltaBex.ElvaDexServerUrlTemp = (string)settings["ElvaDexServerUrl"];
                RaltaBex.ClientId = RaltaBex.ClientIdTemp = (string)settings["ClientId"];
                RaltaBex.ElvaDexSupportedVersion = (string)settings["ElvaDexSupportedVersion"];
                // A missing string key casts to null, but a missing or null bool key makes the
                // cast throw, so GenericApp and AdfsLogin must be present in the asset.
                RaltaBex.GenericApp = (bool)settings["GenericApp"];
                RaltaBex.AdfsLogin = (bool)settings["AdfsLogin"];
                RaltaBex.UserAgent = (string)settings["UserAgent"];
            }

            // Runs last so the shared App starts with every service and setting already loaded.
            LoadApplication(new App());
        }
    }
}
