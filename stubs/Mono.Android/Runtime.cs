// Stand-in for Mono.Android's Android.Runtime (ResourceIdManager, attributes) and the Android.App
// attributes that declare an app's activities ([Activity], [IntentFilter]) and read by the host.
using System;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        private static bool done;

        /// <summary>Has the app's resource designer (named by its ResourceDesignerAttribute) update its ids once.</summary>
        public static void UpdateIdValues()
        {
            if (done) return;
            done = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var a in asm.GetCustomAttributes<ResourceDesignerAttribute>())
                    asm.GetType(a.FullName)?.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { public bool AllMembers { get; set; } }
}

namespace Android.App
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }

        /// <summary>The activity type marked MainLauncher in the given assembly: what the host starts.</summary>
        public static Type FindLauncher(Assembly assembly) => assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string[] DataSchemes { get; set; }
        public string DataHost { get; set; }
        public string[] DataHosts { get; set; }
        public string DataPath { get; set; }
        public string DataPathPrefix { get; set; }
        public string DataPathPattern { get; set; }
        public string Label { get; set; }
        public int Priority { get; set; }
        public bool AutoVerify { get; set; }
    }
}
