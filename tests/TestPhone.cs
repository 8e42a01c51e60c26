using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AndroidHost;
using Android.Content;
using Android.OS;
using ElvaDexServer;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace ElvaDex.Tests
{
    /// <summary>
    /// One app on the phone stand-in against a fresh server stand-in on a free loopback port: the
    /// app is installed with its own settings file pointing at that server, in a new data folder.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        public WebApplication Server { get; }
        public Store Store => ElvaDexServerHost.Store;
        public string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "elvadex-test-" + Guid.NewGuid().ToString("N"));
        private readonly string app;
        /// <summary>What the app threw on its main thread and did not catch, over all its starts: the test fails on any left.</summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        /// <param name="app">doctor or patient</param>
        /// <param name="settings">changes to the app's shipped settings file</param>
        /// <param name="serverPath">a settings variant of the server (e.g. "forcemfa"), as the first path segment</param>
        public TestPhone(string app, object settings = null, string serverPath = null)
        {
            this.app = app;
            Server = ElvaDexServerHost.Start(0, 0);
            var assets = Path.Combine(DataRoot, "assets");
            Directory.CreateDirectory(assets);
            var file = app == "doctor" ? "DoctorSettings.json" : "PatientSettings.json";
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", file)));
            var url = Store.HttpUrl.TrimEnd('/') + (serverPath == null ? "" : "/" + serverPath);
            json[app == "doctor" ? "ElvaDexServerUrl" : "ElvaDexServer"] = url;
            if (settings != null) json.Merge(JObject.FromObject(settings));
            File.WriteAllText(Path.Combine(assets, file), json.ToString());
            Android.Content.Res.AssetManager.Root = assets;
            Context.DataRoot = DataRoot;
            Context.InstalledPackage = app == "doctor" ? "com.peltator.elvadex.mobile.forms" : "com.peltator.elvadex.mobile.patient";
            Context.InstalledVersionName = "1.0";
        }

        /// <summary>Starts the app as Android does and returns the first screen.</summary>
        public string Start()
        {
            // A new launch is a new process: the server the Patient app chose at its last sign-in is forgotten.
            if (app == "patient") ElvaDex.Mobile.Patient.Cores.RaltaBex.ElvaDexServer = null;
            return Phone.Start(app == "doctor"
            ? (Android.App.Activity)new Doctor.Droid.MainActivity()
            : new ElvaDex.Mobile.Patient.Droid.MainActivity());
        }

        /// <summary>Ends the app and starts it again on the same device data, as a new launch does.</summary>
        public string Restart()
        {
            Errors.AddRange(Phone.Errors);
            Phone.Stop();
            return Start();
        }

        public string Do(params string[] commands)
        {
            string screen = null;
            foreach (var c in commands) screen = Phone.Do(c);
            return screen;
        }

        public string WaitFor(string text, double seconds = 20) => Phone.WaitFor(text, seconds);

        /// <summary>Notes what the PIN page on top changes off the main thread, where Android lets no view be touched.</summary>
        public static void OffMain(List<string> changes) =>
            ((INotifyPropertyChanged)Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext).PropertyChanged +=
                (s, e) => { if (!Looper.MainLooper.IsCurrentThread) lock (changes) changes.Add(e.PropertyName); };

        public void Dispose()
        {
            Errors.AddRange(Phone.Errors);
            Phone.Stop();
            Server.StopAsync().GetAwaiter().GetResult();
            try { Directory.Delete(DataRoot, true); } catch (IOException) { }
            Xunit.Assert.Empty(Errors);
        }
    }
}
