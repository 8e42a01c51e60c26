// Stand-in for Xamarin.Forms.Platform.Android's platform services: Device.PlatformServices on the
// main thread's Looper (BeginInvokeOnMainThread, timers), named sizes, native sizes, streams over
// HttpClient, isolated storage in the app's files folder; Device.Info for a 360x640 dp phone; the
// system styles.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light here, whereas Xamarin.Forms on Android follows the system's night mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick() { if (callback()) Looper.MainLooper.Post(Tick, interval, true); }
            Looper.MainLooper.Post(Tick, interval, true);
        }

        public Ticker CreateTicker() => new HeadlessTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here, whereas Xamarin.Forms on Android resolves the
        /// platform's named colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        // The device trusts what is installed on it (the server stand-in's certificate: see SSL_CERT_DIR).
        private static readonly HttpClient Http = new HttpClient();

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
            => new IsolatedStorage(Path.Combine(global::Android.App.Application.Context.FilesDir.AbsolutePath, ".isolated"));

        /// <summary>
        /// Only shows the address on the device screen, whereas Xamarin.Forms on Android starts a
        /// view intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => DeviceScreen.Screen.Notice("Browser: " + uri);

        /// <summary>Ends the app as finishing its activity does.</summary>
        public void QuitApplication() => (Forms.Context as global::Android.App.Activity)?.Finish();

        /// <summary>What the native control would ask for: text sized at about 7 x 20 dp a character.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // No native view is measured here; the size is estimated from the text. For example, a
            // one-line Label "Hello" at font size 14 with no width limit gives 5 x 14 x 0.5 = 35
            // wide and 14 x 1.4 = 19.6 high.
            Size Text(string text, double fontSize, double padW, double padH)
            {
                var lines = (text ?? "").Split('\n');
                var w = lines.Max(l => l.Length) * fontSize * 0.5 + padW;
                var rows = lines.Sum(l => double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? 1 : Math.Max(1, Math.Ceiling((l.Length * fontSize * 0.5 + padW) / widthConstraint)));
                return new Size(double.IsInfinity(widthConstraint) ? w : Math.Min(w, widthConstraint), rows * fontSize * 1.4 + padH);
            }
            double Fill(double c, double d) => double.IsInfinity(c) ? d : c;
            Size size;
            switch (view)
            {
                case Label l: size = Text(l.FormattedText?.ToString() ?? l.Text, l.FontSize, 0, 0); break;
                case Button b: size = Text(b.Text, b.FontSize, 32, 20); break;
                case Entry e: size = new Size(Fill(widthConstraint, 200), 48); break;
                case Picker p: size = new Size(Fill(widthConstraint, 200), 48); break;
                case Switch s: size = new Size(52, 32); break;
                case CheckBox c: size = new Size(32, 32); break;
                case Slider s: size = new Size(Fill(widthConstraint, 200), 32); break;
                case ActivityIndicator a: size = new Size(48, 48); break;
                case ListView _: case WebView _: size = new Size(Fill(widthConstraint, 360), Fill(heightConstraint, 640)); break;
                default: size = new Size(40, 40); break;
            }
            return new SizeRequest(size, new Size(Math.Min(size.Width, 40), Math.Min(size.Height, 20)));
        }

        /// <summary>No frames are drawn here, so animations jump to their end as with animations turned off.</summary>
        private class HeadlessTicker : Ticker
        {
            public override bool SystemEnabled => false;
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }

        private class IsolatedStorage : IIsolatedStorageFile
        {
            private readonly string root;
            public IsolatedStorage(string root) { this.root = root; Directory.CreateDirectory(root); }
            private string Full(string path) => Path.Combine(root, path);
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.FromResult(0); }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    internal class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Fixed sizes for a 360x640 dp screen at scale 2, whereas Xamarin.Forms on Android reads
        /// them from the device's display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(720, 1280);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 2;
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // Fixed font sizes and colors, whereas Xamarin.Forms on Android builds these styles
            // from the theme's text appearances.
            Style S(double size, Color color) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size }, new Setter { Property = Label.TextColorProperty, Value = color } } };
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = S(24, Color.Black),
                [Device.Styles.SubtitleStyleKey] = S(16, Color.Black),
                [Device.Styles.BodyStyleKey] = S(14, Color.Black),
                [Device.Styles.CaptionStyleKey] = S(12, Color.Gray),
                [Device.Styles.ListItemTextStyleKey] = S(16, Color.Black),
                [Device.Styles.ListItemDetailTextStyleKey] = S(14, Color.Gray),
            };
        }
    }

}
