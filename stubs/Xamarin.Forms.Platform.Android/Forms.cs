// Stand-in for Xamarin.Forms.Platform.Android's Forms (Init, Context) and FormsAppCompatActivity:
// Init installs the headless platform (PlatformServices, Device.Info, system styles, dialogs); the
// activity loads the app and turns the activity's lifecycle into the app's start, sleep and resume.
using System;
using System.Linq;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The activity Forms was initialized with.</summary>
        [Obsolete("Pass along the context at hand (an activity or a view's) rather than this shared one.")]
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized) return;
            IsInitialized = true;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            PageDialogs.Subscribe();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Xamarin.Forms.Application application;
        private bool started, stopped;

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.SetCurrentApplication(application);
            HeadlessPlatform.Attach(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started) { started = true; application?.SendStart(); }
            else if (stopped) { stopped = false; application?.SendResume(); }
        }

        protected override void OnResume()
        {
            base.OnResume();
            HeadlessPlatform.Resumed = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            stopped = true;
            application?.SendSleep();
        }

        /// <summary>Back closes an open menu drawer, else goes to the modal on top (popped unless it handles back), else to the main page; else the activity ends.</summary>
        public override void OnBackPressed()
        {
            var drawer = HeadlessPlatform.ShownPages().OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (drawer != null) { drawer.IsPresented = false; return; }
            var modal = application?.MainPage?.Navigation.ModalStack.LastOrDefault();
            if (modal != null) { if (!modal.SendBackButtonPressed()) application.MainPage.Navigation.PopModalAsync(); return; }
            if (application?.MainPage?.SendBackButtonPressed() == true) return;
            base.OnBackPressed();
        }
    }
}
