// Stand-in for Mono.Android's Android.OS: the main thread's Looper and Handler (one dedicated thread
// with a queue, the app's UI thread), Process (KillProcess ends the app), Environment and Build, and
// FileUriExposedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        private static readonly Lazy<Looper> Main = new Lazy<Looper>(() => new Looper());
        private readonly List<Item> queue = new List<Item>();
        private readonly Thread thread;
        private long seq, lastWork = DateTime.UtcNow.Ticks;
        private int pendingOps, running;

        private class Item { public long Due, Seq; public Action Action; public bool Tick; }

        public static Looper MainLooper => Main.Value;
        /// <summary>Raised for an exception thrown by work on this thread (Android would crash the app).</summary>
        public static event Action<Exception> UncaughtException;
        /// <summary>Raised on this thread after each piece of work, for the platform to catch up (layout, appearing).</summary>
        public event Action AfterWork;

        private Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public Thread Thread => thread;
        public bool IsCurrentThread => Thread.CurrentThread == thread;
        /// <summary>Async void work started on this thread and not yet ended (awaits in flight).</summary>
        public int PendingOperations => Volatile.Read(ref pendingOps);
        /// <summary>True while work other than timer ticks is queued and due, or running.</summary>
        public bool Busy { get { lock (queue) return running > 0 || queue.Exists(i => !i.Tick && i.Due <= DateTime.UtcNow.Ticks); } }
        /// <summary>When work other than a timer tick last ended.</summary>
        public DateTime LastWork => new DateTime(Interlocked.Read(ref lastWork), DateTimeKind.Utc);

        public void Post(Action action, TimeSpan delay = default, bool tick = false)
        {
            lock (queue)
            {
                var item = new Item { Due = DateTime.UtcNow.Add(delay).Ticks, Seq = seq++, Action = action, Tick = tick };
                var at = queue.FindIndex(i => i.Due > item.Due);
                queue.Insert(at < 0 ? queue.Count : at, item);
                if (!tick) Interlocked.Exchange(ref lastWork, DateTime.UtcNow.Ticks);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Drops queued work, as a new start of the app does.</summary>
        public void Clear() { lock (queue) queue.RemoveAll(i => true); Interlocked.Exchange(ref pendingOps, 0); }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            while (true)
            {
                Item item;
                lock (queue)
                {
                    while (queue.Count == 0 || queue[0].Due > DateTime.UtcNow.Ticks)
                        Monitor.Wait(queue, queue.Count == 0 ? Timeout.InfiniteTimeSpan : TimeSpan.FromTicks(Math.Max(1, Math.Min(queue[0].Due - DateTime.UtcNow.Ticks, TimeSpan.TicksPerSecond))));
                    item = queue[0];
                    queue.RemoveAt(0);
                    if (!item.Tick) running++;
                }
                try { item.Action(); }
                catch (Exception e)
                {
                    if (UncaughtException != null) UncaughtException(e); else Console.Error.WriteLine("Uncaught on main thread: " + e);
                }
                finally
                {
                    if (!item.Tick) { lock (queue) running--; Interlocked.Exchange(ref lastWork, DateTime.UtcNow.Ticks); }
                }
                try { AfterWork?.Invoke(); }
                catch (Exception e) { if (UncaughtException != null) UncaughtException(e); else Console.Error.WriteLine("Uncaught on main thread: " + e); }
            }
        }

        private class MainContext : SynchronizationContext
        {
            private readonly Looper looper;
            public MainContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    looper.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                    done.Wait();
                    if (error != null) throw error;
                }
            }
            public override void OperationStarted() => Interlocked.Increment(ref looper.pendingOps);
            public override void OperationCompleted() { if (Interlocked.Decrement(ref looper.pendingOps) < 0) Interlocked.Exchange(ref looper.pendingOps, 0); Interlocked.Exchange(ref looper.lastWork, DateTime.UtcNow.Ticks); }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;
        public Handler(Looper looper) { this.looper = looper; }
        public Looper Looper => looper;
        public bool Post(Action action) { looper.Post(action); return true; }
    }

    public static class Process
    {
        /// <summary>Raised when the app kills its own process: the host ends the app.</summary>
        public static event Action<int> Killed;
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;
        public static void KillProcess(int pid) { if (pid == MyPid()) Killed?.Invoke(pid); }
    }

    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";
        /// <summary>The device's shared storage, a folder under the device's data root.</summary>
        public static Java.IO.File ExternalStorageDirectory => Dir(Path.Combine(Android.Content.Context.DataRoot, "sdcard"));
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Dir(Path.Combine(ExternalStorageDirectory.AbsolutePath, type));
        private static Java.IO.File Dir(string path) { Directory.CreateDirectory(path); return new Java.IO.File(path); }
    }

    public static class Build
    {
        public static string Manufacturer => "ElvaDex";
        public static string Model => "Host " + System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public interface IParcelable { }

    public class FileUriExposedException : Java.Lang.RuntimeException { public FileUriExposedException(string message) : base(message) { } }
}
