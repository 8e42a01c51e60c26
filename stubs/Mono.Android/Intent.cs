// Stand-in for Mono.Android's Android.Content.Intent, Android.Net.Uri and AndroidX's FileProvider.
// Starting an intent shows what Android would open on the device screen: the share sheet with the
// shared text or file (a file:// uri is refused, as Android 7 and later refuse it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 268435456, GrantReadUriPermission = 1, ClearWhenTaskReset = 524288 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        /// <summary>
        /// Only string and parcelable extras can be put here, unlike Android's Intent, which takes
        /// many value types through a Bundle.
        /// </summary>
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }

        public string Action { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, Android.OS.IParcelable value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public object GetExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;

        public static Intent CreateChooser(Intent target, string title)
            => new Intent(ActionChooser).PutExtra(ExtraIntent, new Parcel(target)).PutExtra(ExtraTitle, title);

        private class Parcel : Android.OS.IParcelable { public readonly Intent Intent; public Parcel(Intent intent) { Intent = intent; } }

        /// <summary>What the device does with an intent an app starts: shows it on the screen.</summary>
        internal static void Start(Intent intent)
        {
            var title = intent.GetStringExtra(ExtraTitle);
            if (intent.Action == ActionChooser && intent.GetExtra(ExtraIntent) is Parcel p) intent = p.Intent;
            // Android 7 and later stop a file:// uri from leaving the app.
            if (intent.GetExtra(ExtraStream) is Android.Net.Uri { Scheme: "file" } exposed)
                throw new Android.OS.FileUriExposedException(exposed + " exposed beyond app through ClipData.Item.getUri()");
            var shown = new List<string>();
            foreach (var key in new[] { ExtraSubject, ExtraText })
                if (intent.GetExtra(key) is object v) shown.Add(v.ToString());
            if (intent.GetExtra(ExtraStream) is Android.Net.Uri stream) shown.Add("file " + (stream.LocalPath ?? stream.ToString()));
            var what = intent.Action == ActionSend ? "Share" : "Started " + intent.Action;
            DeviceScreen.Screen.Notice(what + (string.IsNullOrEmpty(title) ? "" : " (" + title + ")") + ": " + string.Join(" | ", shown.Where(s => !string.IsNullOrEmpty(s))));
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly string text;
        private Uri(string text, string localPath) { this.text = text; LocalPath = localPath; }
        /// <summary>The file on this machine that the uri gives access to, if any.</summary>
        public string LocalPath { get; }
        public string Scheme => text.Contains(":") ? text.Substring(0, text.IndexOf(':')) : null;
        public static Uri Parse(string uriString) => new Uri(uriString, uriString.StartsWith("file://") ? new System.Uri(uriString).LocalPath : null);
        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri, file.AbsolutePath);
        internal static Uri Content(string authority, string name, string localPath) => new Uri("content://" + authority + "/" + System.Uri.EscapeDataString(name), localPath);
        public override string ToString() => text;
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>
    /// GetUriForFile ignores the context and checks no configured paths, and its uri holds only the
    /// file's name, unlike AndroidX, which maps the file through the provider's configured roots
    /// and throws IllegalArgumentException for a file outside them.
    /// </summary>
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>A content uri through which other apps read the file.</summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Content(authority, file.Name, file.AbsolutePath);
    }
}
