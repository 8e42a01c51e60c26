// Stand-in for Xamarin.Essentials' Android build: Preferences, SecureStorage and VersionTracking,
// kept in files in the app's data folder (Platform.AppContext.FilesDir). SecureStorage encrypts
// each value with a key of this device (a file beside it, standing in for the Android keystore).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>A file of key=value lines, both escaped.</summary>
    internal static class KeyValueFile
    {
        internal static readonly object Gate = new object();

        internal static string PathOf(string name) => Path.Combine(Platform.AppContext.FilesDir.AbsolutePath, name);

        internal static Dictionary<string, string> Read(string name)
        {
            var path = PathOf(name);
            return !File.Exists(path) ? new Dictionary<string, string>()
                : File.ReadAllLines(path).Select(l => l.Split('=')).Where(p => p.Length == 2)
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        }

        internal static void Write(string name, Dictionary<string, string> values)
            => File.WriteAllLines(PathOf(name), values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

        internal static void Change(string name, Action<Dictionary<string, string>> change)
        {
            lock (Gate)
            {
                var values = Read(name);
                change(values);
                Write(name, values);
            }
        }
    }

    public static class Preferences
    {
        private const string FileName = "xamarinessentials.preferences";

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);

        public static void Set(string key, string value) => Set<string>(key, value);
        public static void Set(string key, int value) => Set<int>(key, value);
        public static void Set(string key, bool value) => Set<bool>(key, value);

        private static T Get<T>(string key, T defaultValue)
        {
            lock (KeyValueFile.Gate)
                return KeyValueFile.Read(FileName).TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        /// <summary>A null value removes the key, as on Android.</summary>
        private static void Set<T>(string key, T value)
            => KeyValueFile.Change(FileName, values => { if (value == null) values.Remove(key); else values[key] = Convert.ToString(value, CultureInfo.InvariantCulture); });
    }

    public static class SecureStorage
    {
        private const string FileName = "xamarinessentials.securestorage", KeyFileName = "xamarinessentials.securestorage.key";

        /// <summary>
        /// A white-space key just finds nothing here, whereas Xamarin.Essentials throws
        /// ArgumentNullException for a null or white-space key.
        /// </summary>
        public static Task<string> GetAsync(string key)
        {
            lock (KeyValueFile.Gate)
                return Task.FromResult(KeyValueFile.Read(FileName).TryGetValue(key, out var v) ? Decrypt(v) : null);
        }

        public static Task SetAsync(string key, string value)
        {
            // Only a null value is rejected here; a white-space key is stored, where
            // Xamarin.Essentials throws ArgumentNullException for it.
            if (value == null) throw new ArgumentNullException(nameof(value));
            KeyValueFile.Change(FileName, values => values[key] = Encrypt(value));
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var removed = false;
            KeyValueFile.Change(FileName, values => removed = values.Remove(key));
            return removed;
        }

        public static void RemoveAll() => KeyValueFile.Change(FileName, values => values.Clear());

        private static byte[] DeviceKey()
        {
            var path = KeyValueFile.PathOf(KeyFileName);
            if (!File.Exists(path))
                using (var aes = Aes.Create()) File.WriteAllBytes(path, aes.Key);
            return File.ReadAllBytes(path);
        }

        private static string Encrypt(string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = DeviceKey();
                var plain = Encoding.UTF8.GetBytes(value);
                using (var encryptor = aes.CreateEncryptor())
                    return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        private static string Decrypt(string stored)
        {
            var data = Convert.FromBase64String(stored);
            using (var aes = Aes.Create())
            {
                aes.Key = DeviceKey();
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }

    public static class VersionTracking
    {
        private const string VersionsKey = "VersionTracking.Versions", BuildsKey = "VersionTracking.Builds";

        /// <summary>Records the installed version and build in the history of versions this device has run.</summary>
        public static void Track()
        {
            var context = Platform.AppContext;
            var info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            Add(VersionsKey, info.VersionName);
            Add(BuildsKey, info.VersionCode.ToString(CultureInfo.InvariantCulture));
        }

        private static void Add(string key, string value)
        {
            var history = Preferences.Get(key, string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!history.Contains(value)) Preferences.Set(key, string.Join("|", history.Concat(new[] { value })));
        }
    }
}
