/*
 * The Android launcher activity that boots the patient app. It initialises Xamarin.Essentials,
 * Xamarin.Forms and the dialog library, then registers each service interface with its
 * implementation. Next it copies branding values from the bundled PatientSettings.json into static
 * RaltaBex properties. Only then does it call LoadApplication, so the registrations and settings
 * are in place when App is constructed.
 */
using System.IO;
using Acr.UserDialogs;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ElvaDex.Mobile.Doctor.Droid.CustomComponents;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Interfaces;
using ElvaDex.Mobile.Patient.Services;
using ElvaDex.Mobile.Patient.Droid.Services;

namespace ElvaDex.Mobile.Patient.Droid
{
    /// <summary>
    /// Rotation and screen-size changes do not recreate the activity, so OnCreate does not run
    /// again on rotation.
    /// </summary>
    [Activity(Label = "ElvaDex Patient", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            // UserDialogs.Instance throws until this has run.
            UserDialogs.Init(this);

            DependencyService.Register<IAttachmentService, AttachmentService>();
            DependencyService.Register<IAuthenticationService, AuthenticationService>();
            DependencyService.Register<IEnvironmentService, EnvironmentService>();
            DependencyService.Register<ILocaliseService, LocaliseService>();
            DependencyService.Register<IReportService, ReportService>();
            DependencyService.Register<IResourceService, ResourceService>();
            // Services resolves from the enclosing namespace first, so this is the
            // ElvaDex.Mobile.Patient.Droid.Services class.
            DependencyService.Register<ISettingsService, Services.SettingsService>();
            DependencyService.Register<IShareService, ShareService>();
            DependencyService.Register<IStudiesService, StudiesService>();
            DependencyService.Register<ISystemService, SystemService>();
            DependencyService.Register<IUserService, UserService>();
            DependencyService.Register<ISessionService, SessionService>();
            DependencyService.Register<ISupportService, SupportService>();
            // This class comes from ElvaDex.Mobile.Patient.Services, not from the Droid namespace.
            DependencyService.Register<ISecurityKeyService, ElvaDex.Mobile.Patient.Services.SecurityKeyService>();
            DependencyService.Register<IAlert, DroidAlert>();

            // The build's branding: which server and client this app is made for.
            using (var reader = new StreamReader(Assets.Open("PatientSettings.json")))
            {
                // A missing asset or malformed JSON throws here and stops startup. A missing key
                // gives null for the strings, and ExternalBookingEnabled falls back to false.
                var settings = JObject.Parse(reader.ReadToEnd());
                RaltaBex.ElvaDexServerTemp = (string)settings["ElvaDexServer"];
                RaltaBex.ClientIdTemp = (string)settings["ClientId"];
                RaltaBex.UserAgent = (string)settings["UserAgent"];
                RaltaBex.ExternalBookingEnabled = (bool?)settings["ExternalBookingEnabled"] ?? false;
                RaltaBex.ExternalBookingPage = (string)settings["ExternalBookingPage"];
            }

            LoadApplication(new App());
        }
    }
}
