// The phone stand-in's start: installs the chosen app (its package name and version) and lets
// Android start its launcher activity; the screen is printed and the user's touches are read
// from standard input (see Phone.Help).
using System;
using Android.Content;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var app = args.Length > 0 ? args[0].ToLowerInvariant() : "doctor";
            string activity;
            switch (app)
            {
                case "doctor":
                    Context.InstalledPackage = "com.peltator.elvadex.mobile.forms";
                    activity = "Doctor.Droid.MainActivity, Doctor.Droid";
                    break;
                case "patient":
                    Context.InstalledPackage = "com.peltator.elvadex.mobile.patient";
                    activity = "ElvaDex.Mobile.Patient.Droid.MainActivity, ElvaDex.Mobile.Patient.Droid";
                    break;
                default:
                    Console.Error.WriteLine("usage: AndroidHost doctor|patient");
                    return 2;
            }
            Context.InstalledVersionName = "1.0";
            var type = Type.GetType(activity, true);
            Phone.Run(() => (Android.App.Activity)System.Activator.CreateInstance(type));
            return 0;
        }
    }
}
