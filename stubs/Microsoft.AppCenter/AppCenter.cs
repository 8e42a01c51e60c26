// Stand-in for the Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// packages (one assembly here): Crashes keeps an error the app did not catch on its main thread and
// handles it on the next start (a test can also plant one) through the app's hooks, and records what
// is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Crashes;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            // Each start of the app is a new session: a crash left by the last one is handled now.
            if (services.Contains(typeof(Crashes.Crashes))) Crashes.Crashes.ProcessLastSessionCrash();
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics { }
}

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation { DontSend, Send, AlwaysSend }

    public class ErrorReport
    {
        public ErrorReport(Exception exception) { Id = Guid.NewGuid().ToString(); Exception = exception; AppErrorTime = DateTimeOffset.Now; }
        public string Id { get; }
        public Exception Exception { get; }
        public DateTimeOffset AppErrorTime { get; }
    }

    public static class Crashes
    {
        private static readonly object Gate = new object();
        private static readonly List<ErrorReport> Sent = new List<ErrorReport>();
        private static ErrorReport awaitingConfirmation;
        /// <summary>"Always send" is kept in the app's data folder, as the SDK keeps it in the app's preferences.</summary>
        private static string AlwaysSendFile => Android.App.Application.Context == null ? null : System.IO.Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "AppCenter.AlwaysSend");
        private static bool AlwaysSendChosen => AlwaysSendFile != null && System.IO.File.Exists(AlwaysSendFile);
        /// <summary>An error the app did not catch is kept in the app's data folder until it is sent or the user declines it, as the SDK keeps
        /// its crash logs: one the user has not answered is offered again on the next start.</summary>
        private static string CrashFile => Android.App.Application.Context == null ? null : System.IO.Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "AppCenter.LastCrash");
        private static bool hooked;

        public static Func<ErrorReport, bool> ShouldProcessErrorReport { get; set; }
        public static Func<bool> ShouldAwaitUserConfirmation { get; set; }

        /// <summary>The crash the last session ended with, handled when Crashes starts; a test may set it.</summary>
        public static ErrorReport LastSessionCrashReport { get; set; }
        /// <summary>Crash reports sent to App Center.</summary>
        public static IReadOnlyList<ErrorReport> SentReports { get { lock (Gate) return Sent.ToList(); } }

        internal static void ProcessLastSessionCrash()
        {
            if (!hooked) { hooked = true; Android.OS.Looper.UncaughtException += e => { if (CrashFile != null) System.IO.File.WriteAllText(CrashFile, e.GetType().FullName + ": " + e.Message); }; }
            var report = LastSessionCrashReport;
            LastSessionCrashReport = null;
            if (report == null && CrashFile != null && System.IO.File.Exists(CrashFile))
                report = new ErrorReport(new Exception(System.IO.File.ReadAllText(CrashFile)));
            if (report == null || !(ShouldProcessErrorReport?.Invoke(report) ?? true)) { DropCrashFile(); return; }
            if (!AlwaysSendChosen && (ShouldAwaitUserConfirmation?.Invoke() ?? false))
                lock (Gate) awaitingConfirmation = report;
            else
            {
                lock (Gate) Sent.Add(report);
                DropCrashFile();
            }
        }

        private static void DropCrashFile() { if (CrashFile != null) System.IO.File.Delete(CrashFile); }

        public static void NotifyUserConfirmation(UserConfirmation userConfirmation)
        {
            lock (Gate)
            {
                if (userConfirmation == UserConfirmation.AlwaysSend && AlwaysSendFile != null) System.IO.File.WriteAllText(AlwaysSendFile, "true");
                if (awaitingConfirmation != null && userConfirmation != UserConfirmation.DontSend) Sent.Add(awaitingConfirmation);
                awaitingConfirmation = null;
                DropCrashFile();
            }
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) { }
    }
}
