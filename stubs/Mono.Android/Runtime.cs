// Stand-in for Mono.Android's Android.Runtime (ResourceIdManager) and the Android.App attribute that
// declares an app's activity ([Activity]).
using System;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Called by the apps' Resource classes; their ids need no update here.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}
