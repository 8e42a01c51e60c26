// Stand-in for Xamarin.Essentials' Android build: Platform (the app's context and activity) and
// the device facts the apps read (DeviceInfo, DeviceDisplay, Connectivity).
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

        public static Context AppContext => Application.Context ?? CurrentActivity ?? throw new NullReferenceException("The current Context is null, call Platform.Init() first.");

        public static Activity CurrentActivity { get; private set; }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string name;
        private DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? string.Empty;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    /// <summary>
    /// Carries only size and density, whereas the Essentials DisplayInfo also has Orientation and
    /// Rotation.
    /// </summary>
    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density) { Width = width; Height = height; Density = density; }
        /// <summary>In pixels, as Essentials gives them.</summary>
        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var metrics = Platform.AppContext.Resources.DisplayMetrics;
                return new DisplayInfo(metrics.WidthPixels, metrics.HeightPixels, metrics.Density);
            }
        }
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    /// <summary>
    /// Gives only Internet or None here, judged from this machine's network interfaces; the
    /// Essentials Android build asks Android's ConnectivityManager.
    /// </summary>
    public static class Connectivity
    {
        /// <summary>The servers this device talks to run on this machine, so any interface that is up (loopback too) reaches them.</summary>
        public static NetworkAccess NetworkAccess
            => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up) ? NetworkAccess.Internet : NetworkAccess.None;
    }
}
