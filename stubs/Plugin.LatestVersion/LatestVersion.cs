// Stand-in for the Plugin.LatestVersion package (the code names it by both its namespaces,
// Plugin.LatestVersion and Plugin.LatestVersionStore): the installed version from the package
// manager, compared with the version the store offers; opening the store shows on the device.
using System;
using System.Threading.Tasks;
using Android.App;
using DeviceScreen;
using Plugin.LatestVersion.Abstractions;

namespace Plugin.LatestVersion.Abstractions
{
    public interface ILatestVersion
    {
        string InstalledVersionNumber { get; }
        Task<bool> IsUsingLatestVersion();
        Task OpenAppInStore();
    }
}

namespace Plugin.LatestVersion
{
    public static class CrossLatestVersion
    {
        public static ILatestVersion Current { get; } = new LatestVersionImplementation();
    }

    public class LatestVersionImplementation : ILatestVersion
    {
        /// <summary>The version the store offers; null means the one installed. Only a test sets it.</summary>
        public static string StoreVersion { get; set; }

        private static string PackageName => Application.Context.PackageName;

        public string InstalledVersionNumber => Application.Context.PackageManager.GetPackageInfo(PackageName, 0).VersionName;

        public Task<bool> IsUsingLatestVersion()
        {
            var installed = InstalledVersionNumber;
            var latest = StoreVersion ?? installed;
            return Task.FromResult(Version.TryParse(installed, out var i) && Version.TryParse(latest, out var l) ? i >= l : installed == latest);
        }

        public Task OpenAppInStore()
        {
            Screen.Notice("Store: https://play.google.com/store/apps/details?id=" + PackageName);
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.LatestVersionStore
{
    public static class CrossLatestVersion
    {
        public static ILatestVersion Current => Plugin.LatestVersion.CrossLatestVersion.Current;
    }
}
