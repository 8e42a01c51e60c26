// Stand-in for Mono.Android's Android.Content.Context and its services (shared preferences, folders,
// package manager, resources, assets), Android.App.Activity/Application and Android.OS.Bundle.
// Each app gets its own data folder on this machine, named by its package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public bool ContainsKey(string key) => values.ContainsKey(key);
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public abstract class Context : Java.Lang.Object
    {
        /// <summary>Root of every app's data folder on this machine ($ELVADEX_DATA or the temp folder).</summary>
        public static string DataRoot { get; set; } = Environment.GetEnvironmentVariable("ELVADEX_DATA") ?? Path.Combine(Path.GetTempPath(), "elvadex-device");
        /// <summary>The installed app's package name, version name and code (set by the host).</summary>
        public static string InstalledPackage { get; set; } = "com.elvadex.app";
        public static string InstalledVersionName { get; set; } = "1.0";
        public static int InstalledVersionCode { get; set; } = 1;

        public virtual string PackageName => InstalledPackage;
        /// <summary>
        /// Gives the activity stored by PerformCreate, or this context before that, not an
        /// Application object as on Android.
        /// </summary>
        public virtual Context ApplicationContext => Android.App.Application.Context ?? this;
        public virtual Java.IO.File DataDir => Dir(Path.Combine(DataRoot, PackageName));
        public virtual Java.IO.File FilesDir => Dir(Path.Combine(DataDir.AbsolutePath, "files"));
        public virtual PackageManager PackageManager => new PackageManager();
        public virtual Resources Resources => Resources.System;
        public virtual AssetManager Assets => new AssetManager();

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
            => SharedPreferences.Open(Path.Combine(Dir(Path.Combine(DataDir.AbsolutePath, "shared_prefs")).AbsolutePath, name + ".xml"));
        public virtual void StartActivity(Intent intent) => Intent.Start(intent);

        private static Java.IO.File Dir(string path) { Directory.CreateDirectory(path); return new Java.IO.File(path); }
    }

    public class ContextWrapper : Context { }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        void Apply();
        bool Commit();
    }

    /// <summary>A preferences file as Android keeps it: typed values in an XML file, one per name.</summary>
    internal class SharedPreferences : ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferences> Opened = new Dictionary<string, SharedPreferences>();
        private readonly string path;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private SharedPreferences(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var e in XDocument.Load(path).Root.Elements())
            {
                var key = (string)e.Attribute("name");
                var v = (string)e.Attribute("value");
                values[key] = e.Name.LocalName == "int" ? int.Parse(v) : e.Name.LocalName == "boolean" ? bool.Parse(v) : (object)e.Value;
            }
        }

        public static SharedPreferences Open(string path) { lock (Opened) return Opened.TryGetValue(path, out var p) && File.Exists(path) ? p : Opened[path] = new SharedPreferences(path); }

        private T Get<T>(string key, T defValue) { lock (values) return values.TryGetValue(key, out var v) ? (T)v : defValue; }
        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public ISharedPreferencesEditor Edit() => new Editor(this);

        private void Save()
        {
            lock (values)
                new XDocument(new XElement("map", values.Select(kv => kv.Value is string s ? new XElement("string", new XAttribute("name", kv.Key), s)
                    : new XElement(kv.Value is int ? "int" : "boolean", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value.ToString()))))).Save(path);
        }

        private class Editor : ISharedPreferencesEditor
        {
            private readonly SharedPreferences prefs;
            private readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            private bool clear;
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            private ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            /// <summary>
            /// Writes to the file before returning, unlike Android's Apply, which updates memory at
            /// once and writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();
            public bool Commit()
            {
                lock (prefs.values)
                {
                    if (clear) prefs.values.Clear();
                    foreach (var kv in changes) if (kv.Value == null) prefs.values.Remove(kv.Key); else prefs.values[kv.Key] = kv.Value;
                    prefs.Save();
                }
                // This stub always reports true, and a failed write throws from Save, whereas
                // Android's Commit returns false when the write fails.
                return true;
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum PackageInfoFlags { Activities = 1 }
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, UiMode = 512, ScreenLayout = 256, SmallestScreenSize = 2048, Keyboard = 16, KeyboardHidden = 32, Locale = 4 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed app is the only package on this device.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
            => packageName == Context.InstalledPackage ? new PackageInfo { PackageName = packageName, VersionName = Context.InstalledVersionName, VersionCode = Context.InstalledVersionCode }
                : throw new NameNotFoundException(packageName);

        public class NameNotFoundException : Java.Lang.Exception { public NameNotFoundException(string name) : base(name) { } }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 2f;
        public int WidthPixels { get; set; } = 720;
        public int HeightPixels { get; set; } = 1280;
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>The device's screen: 360x640 dp at density 2.</summary>
        public static Resources System { get; } = new Resources();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }

    /// <summary>The app's assets: files in the "Assets" folder beside the running host.</summary>
    public class AssetManager : Java.Lang.Object
    {
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Root, fileName));
        /// <summary>
        /// Gives only the file names directly in the folder, whereas Android's AssetManager.List
        /// also names subfolders.
        /// </summary>
        public string[] List(string path) => Directory.Exists(Path.Combine(Root, path)) ? Directory.GetFiles(Path.Combine(Root, path)).Select(Path.GetFileName).ToArray() : new string[0];
    }
}

namespace Android.App
{
    public class Application : Android.Content.ContextWrapper
    {
        /// <summary>The running app's context: the launcher activity, set when the host makes it.</summary>
        public static Android.Content.Context Context { get; set; }
    }

    public class Activity : Android.Content.ContextWrapper
    {
        public virtual Android.Content.Intent Intent { get; set; }
        /// <summary>
        /// Each activity makes its own Application object here, whereas Android hands every
        /// activity the app's single Application instance.
        /// </summary>
        public virtual Application Application { get; } = new Application();
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        public virtual void OnBackPressed() => Finish();
        public virtual void Finish() => Finished?.Invoke(this, EventArgs.Empty);
        /// <summary>Raised when the activity finishes; the host ends the app.</summary>
        public static event EventHandler Finished;

        /// <summary>The host drives the lifecycle as Android does.</summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState) { Application.Context = this; OnCreate(savedInstanceState); }
        public void PerformStart() => OnStart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
    }
}
