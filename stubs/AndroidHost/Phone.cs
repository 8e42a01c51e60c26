// The phone that runs an app here: it starts the launcher activity as Android does, drives the main
// thread, prints the screen (ScreenText) and takes the user's touches as typed commands. The
// interactive host (Run) and the tests (Start, Do, Screen, WaitFor, Stop) share it.
using System;
using System.Collections.Generic;
using DiagnosticListener = System.Diagnostics.DiagnosticListener;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Activity = Android.App.Activity;
using Android.OS;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Display = DeviceScreen.Screen;

namespace AndroidHost
{
    public static class Phone
    {
        private static readonly List<Exception> errors = new List<Exception>();
        private static Entry lastTyped;

        public const string Help = "Commands: tap <text> [#n] (tap < : the bar's back arrow) | type <entry> <text> | enter [entry] | toggle <switch> | pick <picker> <item> | back | answer <choice> [input] | sleep | resume | open <method> <args> | slide <value> | pan <dx> <dy> | pinch <scale> [x y] | draw <x,y> <x,y>... | scroll [n] | refresh [n] | save <file.png> | wait <text> [seconds] | quit";

        /// <summary>The running app's activity, or null.</summary>
        public static Activity Activity { get; private set; }
        /// <summary>True once the app has ended itself (killed its process or finished its activity).</summary>
        public static bool Ended { get; private set; }
        /// <summary>Exceptions the app threw on its main thread and did not catch.</summary>
        public static IReadOnlyList<Exception> Errors { get { lock (errors) return errors.ToList(); } }
        /// <summary>How long a command waits for the app to settle.</summary>
        public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(20);

        static Phone()
        {
            Looper.UncaughtException += e => { lock (errors) errors.Add(e); };
            Looper.MainLooper.AfterWork += LayOutPopups;
            Android.OS.Process.Killed += pid => Ended = true;
            Activity.Finished += (s, e) => { if (s == Activity) Ended = true; };
            DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
        }

        /// <summary>What Android does to start an app: makes the launcher activity, then creates, starts and resumes it.</summary>
        public static string Start(Activity activity)
        {
            if (Activity != null) Stop();
            Ended = false;
            lock (errors) errors.Clear();
            Activity = activity;
            OnMain(() => { activity.PerformCreate(null); activity.PerformStart(); activity.PerformResume(); }, TimeSpan.FromMinutes(2));
            WaitIdle();
            return ScreenNow();
        }

        /// <summary>Ends the app and clears the device, so that the next start begins afresh.</summary>
        public static void Stop()
        {
            if (Activity == null) return;
            try
            {
                OnMain(() =>
                {
                    while (PopupNavigation.PopupStack.Count > 0) PopupNavigation.Instance.PopAsync(false);
                    HeadlessPlatform.Detach();
                    Xamarin.Forms.Application.ClearCurrent();
                }, TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException) { }
            Looper.MainLooper.Clear();
            Display.Reset();
            Android.App.Application.Context = null;
            Activity = null;
            lastTyped = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>The screen as text, as it shows now.</summary>
        public static string Screen => ScreenNow();
        private static string ScreenNow() => OnMain(ScreenText.Render, TimeSpan.FromSeconds(10));

        /// <summary>Waits until the screen shows <paramref name="text"/>; gives the screen, or throws TimeoutException.</summary>
        public static string WaitFor(string text, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var screen = ScreenNow();
                if (screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return screen;
                if (DateTime.UtcNow > until) throw new TimeoutException($"\"{text}\" not shown within {seconds}s. Screen:\n{screen}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Runs one command as the user's touch, waits until the app settles, and gives the screen.</summary>
        public static string Do(string command)
        {
            if (Activity == null || Ended) throw new InvalidOperationException("The app is not running.");
            command = command.Trim();
            var space = command.IndexOf(' ');
            var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            var args = space < 0 ? "" : command.Substring(space + 1).Trim();
            switch (verb)
            {
                case "": case "screen": break;
                case "wait":
                    var parts = args.Split(' ');
                    return double.TryParse(parts.Last(), out var secs) && parts.Length > 1 ? WaitFor(args.Substring(0, args.LastIndexOf(' ')), secs) : WaitFor(args);
                case "answer": Answer(args); break;
                case "back": Back(); break;
                // Pause then stop is the order Android uses when an activity leaves the screen, so
                // this matches the platform.
                case "sleep": OnMain(() => { Activity.PerformPause(); Activity.PerformStop(); }); break;
                // Android calls onRestart before onStart when a stopped activity comes back; this
                // stub goes straight to start and resume, so code in the activity's restart
                // callback does not run here.
                case "resume": OnMain(() => { Activity.PerformStart(); Activity.PerformResume(); }); break;
                case "save": Save(args); break;
                default:
                    var dialog = Display.Dialogs.LastOrDefault();
                    if (dialog != null && !(verb == "tap" && dialog.Choices.Any(c => string.Equals(c, args, StringComparison.OrdinalIgnoreCase))))
                        throw new InvalidOperationException($"A dialog is open ({dialog.Title}): answer it first.");
                    OnMain(() => Act(verb, args));
                    break;
            }
            WaitIdle();
            return ScreenNow();
        }

        /// <summary>The interactive host: starts the app, prints the screen after each command read from input.</summary>
        public static void Run(Func<Activity> startActivity, TextReader input = null, TextWriter output = null)
        {
            input = input ?? Console.In;
            output = output ?? Console.Out;
            var shown = 0;
            void Print(string screen)
            {
                output.WriteLine(screen);
                foreach (var e in Errors.Skip(shown)) output.WriteLine("! uncaught: " + e.GetType().Name + ": " + e.Message);
                shown = Errors.Count;
                output.WriteLine("----");
            }
            try { Print(Start(startActivity())); }
            catch (Exception e) { output.WriteLine("! " + e); }
            output.WriteLine(Help);
            while (Activity != null && !Ended)
            {
                output.Write("> ");
                output.Flush();
                var line = input.ReadLine();
                if (line == null || line.Trim() == "quit") break;
                try { Print(Do(line)); }
                catch (Exception e) { output.WriteLine("! " + (e is TargetInvocationException t ? t.InnerException : e).Message); }
            }
            if (Ended) output.WriteLine("(the app has ended)");
            Stop();
        }

        private static void Act(string verb, string args)
        {
            var nodes = ScreenText.TopLayer();
            switch (verb)
            {
                case "tap":
                    if (Display.Answer(args)) return;
                    var index = 1;
                    var hash = args.LastIndexOf(" #", StringComparison.Ordinal);
                    if (hash > 0 && int.TryParse(args.Substring(hash + 2), out index)) args = args.Substring(0, hash).Trim(); else index = 1;
                    var taps = nodes.Where(n => n.Tap != null && n.Text != null).ToList();
                    var matches = taps.Where(n => Same(n.Text, args)).Concat(taps.Where(n => !Same(n.Text, args) && Has(n.Text, args))).ToList();
                    if (matches.Count < index) throw new InvalidOperationException($"Nothing to tap shows \"{args}\".");
                    matches[index - 1].Tap();
                    return;
                case "type":
                    var (entry, text) = Target<Entry>(nodes, args, v => v.Placeholder, true);
                    // The whole text is set in one step, so TextChanged fires once with the full
                    // value; typing on a real phone focuses the entry first and changes its text
                    // one character at a time.
                    entry.Text = text;
                    lastTyped = entry;
                    return;
                case "enter":
                    var target = args.Length > 0 ? Target<Entry>(nodes, args, v => v.Placeholder, false).Item1 : lastTyped ?? nodes.Select(n => n.Element).OfType<Entry>().FirstOrDefault();
                    if (target == null) throw new InvalidOperationException("No entry to press enter in.");
                    target.SendCompleted();
                    return;
                case "toggle":
                    var (toggle, _) = Target<Element>(nodes.Where(n => n.Element is Switch || n.Element is CheckBox).ToList(), args, t => null, false, nodes);
                    if (toggle is Switch sw) sw.IsToggled = !sw.IsToggled;
                    else if (toggle is CheckBox cb) cb.IsChecked = !cb.IsChecked;
                    return;
                case "pick":
                    var (picker, item) = Target<Picker>(nodes, args, p => p.Title, true);
                    var at = picker.Items.ToList().FindIndex(i => Same(i, item));
                    if (at < 0) at = picker.Items.ToList().FindIndex(i => Has(i, item));
                    if (at < 0) throw new InvalidOperationException($"The picker has no \"{item}\": {string.Join(", ", picker.Items)}");
                    picker.SelectedIndex = at;
                    return;
                case "open": Open(args); return;
                case "slide":
                    (nodes.Select(n => n.Element).OfType<Slider>().FirstOrDefault() ?? throw new InvalidOperationException("No slider shows.")).Value = double.Parse(args, Inv);
                    return;
                case "pan": case "pinch": case "draw": Touch(verb, args, nodes); return;
                case "scroll":
                case "refresh":
                    var lists = nodes.Select(n => n.Element).OfType<ListView>().Distinct().ToList();
                    var list = lists.ElementAtOrDefault(args.Length > 0 ? int.Parse(args) - 1 : 0) ?? throw new InvalidOperationException("No list shows.");
                    if (verb == "scroll")
                    {
                        // Only the last templated cell gets an appearing notice; a real scroll
                        // raises ItemAppearing for each cell as it comes into view and
                        // ItemDisappearing for those that leave.
                        if (list.TemplatedItems.Count > 0) list.SendCellAppearing(list.TemplatedItems[list.TemplatedItems.Count - 1]);
                    }
                    else if (list.IsPullToRefreshEnabled) list.BeginRefresh();
                    else throw new InvalidOperationException("The list cannot be refreshed.");
                    return;
                default: throw new InvalidOperationException("Unknown command. " + Help);
            }
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private static int touchId;

        /// <summary>The user's finger on the screen: a pan or a pinch (scale, in ten steps as fingers move, about a point given as a fraction of the view)
        /// on the first view that takes that gesture, or a stroke (points in units of the view) on the view with a touch effect.</summary>
        private static void Touch(string verb, string args, List<Node> nodes)
        {
            var views = nodes.Where(n => n.Element != null).SelectMany(n => new[] { n.Element }.Concat(Ancestors(n.Element))).OfType<View>().Distinct().ToList();
            var id = ++touchId;
            if (verb == "draw")
            {
                var (view, effect) = views.SelectMany(v => v.Effects.Select(f => (v, f))).FirstOrDefault(x => x.f.GetType().GetMethod("OnTouchAction") != null);
                if (view == null) throw new InvalidOperationException("Nothing that takes a touch shows.");
                var send = effect.GetType().GetMethod("OnTouchAction");
                var argsType = send.GetParameters()[1].ParameterType;
                var kind = argsType.GetConstructors()[0].GetParameters()[1].ParameterType;
                var points = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',')).Select(p => new Point(double.Parse(p[0], Inv), double.Parse(p[1], Inv))).ToList();
                for (var i = 0; i < points.Count; i++)
                {
                    var type = Enum.Parse(kind, i == 0 ? "Pressed" : "Moved");
                    send.Invoke(effect, new object[] { view, Activator.CreateInstance(argsType, (long)id, type, points[i], true) });
                }
                send.Invoke(effect, new object[] { view, Activator.CreateInstance(argsType, (long)id, Enum.Parse(kind, "Released"), points.Last(), false) });
                return;
            }
            var n2 = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => double.Parse(a, Inv)).ToArray();
            if (verb == "pan")
            {
                var target = views.FirstOrDefault(v => v.GestureRecognizers.OfType<PanGestureRecognizer>().Any()) ?? throw new InvalidOperationException("Nothing that pans shows.");
                foreach (IPanGestureController g in target.GestureRecognizers.OfType<PanGestureRecognizer>()) { g.SendPanStarted(target, id); g.SendPan(target, n2[0], n2[1], id); g.SendPanCompleted(target, id); }
            }
            else
            {
                var target = views.FirstOrDefault(v => v.GestureRecognizers.OfType<PinchGestureRecognizer>().Any()) ?? throw new InvalidOperationException("Nothing that zooms shows.");
                var origin = n2.Length > 2 ? new Point(n2[1], n2[2]) : new Point(0.5, 0.5);
                foreach (IPinchGestureController g in target.GestureRecognizers.OfType<PinchGestureRecognizer>()) { g.SendPinchStarted(target, origin); for (var k = 0; k < 10; k++) g.SendPinch(target, Math.Pow(n2[0], 0.1), origin); g.SendPinchEnded(target); }
            }
        }

        private static IEnumerable<Element> Ancestors(Element e) { for (var p = e.Parent; p != null; p = p.Parent) yield return p; }

        /// <summary>Finds a control by its index (1-based), its own name or the text shown before it, and splits off the rest of the arguments.</summary>
        private static (T, string) Target<T>(List<Node> nodes, string args, Func<T, string> ownName, bool withRest, List<Node> all = null) where T : Element
        {
            all = all ?? nodes;
            var targets = new List<(T Element, string Name)>();
            string before = null;
            foreach (var n in all)
            {
                if (n.Element is T t && nodes.Contains(n) && targets.All(x => x.Element != t)) targets.Add((t, string.IsNullOrEmpty(ownName(t)) ? before : ownName(t)));
                else if (n.Text != null) before = n.Text;
            }
            if (targets.Count == 0) throw new InvalidOperationException($"No {typeof(T).Name} shows.");
            string spec, rest = "";
            if (args.StartsWith("\"") && args.IndexOf('"', 1) > 0) { spec = args.Substring(1, args.IndexOf('"', 1) - 1); rest = args.Substring(spec.Length + 2).Trim(); }
            else if (!withRest) spec = args;
            else
            {
                var space = args.IndexOf(' ');
                spec = space < 0 ? args : args.Substring(0, space);
                var named = targets.Where(x => !string.IsNullOrEmpty(x.Name) && (Same(args, x.Name) || args.StartsWith(x.Name + " ", StringComparison.OrdinalIgnoreCase))).OrderByDescending(x => x.Name.Length).FirstOrDefault();
                if (named.Element != null && !int.TryParse(spec, out _)) spec = named.Name;
                rest = args.Length > spec.Length ? args.Substring(spec.Length + 1) : "";
            }
            if (int.TryParse(spec, out var i) && i >= 1 && i <= targets.Count) return (targets[i - 1].Element, rest);
            var found = targets.FirstOrDefault(x => Same(x.Name, spec)).Element ?? targets.FirstOrDefault(x => Has(x.Name, spec)).Element;
            if (found == null) throw new InvalidOperationException($"No {typeof(T).Name} \"{spec}\"; there are: {string.Join(", ", targets.Select((x, k) => (k + 1) + " " + x.Name))}");
            return (found, rest);
        }

        private static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        private static bool Has(string a, string b) => a != null && b != null && a.IndexOf(b.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        private static void Answer(string args)
        {
            if (Display.Answer(args)) return;
            for (var cut = args.LastIndexOf(' '); cut > 0; cut = args.LastIndexOf(' ', cut - 1))
                if (Display.Answer(args.Substring(0, cut), args.Substring(cut + 1))) return;
            throw new InvalidOperationException($"No open dialog offers \"{args}\".");
        }

        private static void Back()
        {
            var dialog = Display.Dialogs.LastOrDefault();
            if (dialog != null && dialog.Cancelable) { Display.Cancel(dialog); return; }
            if (dialog != null) { Display.Answer(dialog.Choices.LastOrDefault() ?? ""); return; }
            OnMain(() =>
            {
                var popup = PopupNavigation.PopupStack.LastOrDefault();
                if (popup == null) Activity.OnBackPressed();
                else if (!popup.SendBackButtonPressed()) PopupNavigation.Instance.PopAsync();
            });
        }

        /// <summary>Calls the app's public deep-link method (LoadShareCode, LoadBookmark, LoadFromToken) with the arguments.</summary>
        private static void Open(string args)
        {
            var app = Xamarin.Forms.Application.Current ?? throw new InvalidOperationException("No app runs.");
            var space = args.IndexOf(' ');
            var name = space < 0 ? args : args.Substring(0, space);
            var rest = space < 0 ? "" : args.Substring(space + 1).Trim();
            var method = app.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance) ?? throw new InvalidOperationException($"The app has no {name}.");
            var ps = method.GetParameters();
            var words = ps.Length == 0 ? new string[0] : rest.Split(new[] { ' ' }, ps.Length, StringSplitOptions.RemoveEmptyEntries);
            method.Invoke(app, ps.Select((p, k) => k < words.Length ? words[k] : p.HasDefaultValue ? p.DefaultValue : null).ToArray());
        }

        /// <summary>Saves the picture the first shown SKCanvasView last painted, as PNG.</summary>
        private static void Save(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("save <file.png>");
            var image = OnMain(() =>
            {
                var nodes = ScreenText.TopLayer();
                var canvas = nodes.Select(n => n.Element).OfType<SKCanvasView>().FirstOrDefault() ?? throw new InvalidOperationException("No canvas shows.");
                return canvas.Snapshot();
            });
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(path))
                data.SaveTo(file);
            Display.Notice("Saved " + Path.GetFullPath(path));
        }

        private static void LayOutPopups()
        {
            foreach (var popup in PopupNavigation.PopupStack)
            {
                if (!popup.IsPlatformEnabled) foreach (var v in new Element[] { popup }.Concat(popup.Descendants()).OfType<VisualElement>()) v.IsPlatformEnabled = true;
                if (popup.Bounds != HeadlessPlatform.Screen) popup.Layout(HeadlessPlatform.Screen);
            }
        }

        /// <summary>Waits until the app settles: its main thread idle, no HTTP request in flight, no
        /// awaited work pending (unless a dialog waits for the user, or nothing moved for a while).</summary>
        public static void WaitIdle()
        {
            var until = DateTime.UtcNow + IdleTimeout;
            var looper = Looper.MainLooper;
            while (DateTime.UtcNow < until && !Ended)
            {
                Thread.Sleep(25);
                if (looper.Busy || HttpWatch.InFlight > 0) continue;
                var quiet = DateTime.UtcNow - new DateTime(Math.Max(looper.LastWork.Ticks, HttpWatch.LastEnd.Ticks), DateTimeKind.Utc);
                if (quiet < TimeSpan.FromMilliseconds(120)) continue;
                if (looper.PendingOperations <= 0 && Display.Loading == null) return;
                if (Display.Dialogs.Count > 0 && quiet > TimeSpan.FromMilliseconds(300)) return;
                if (quiet > TimeSpan.FromSeconds(2)) return;
            }
        }

        private static void OnMain(Action action, TimeSpan? timeout = null) => OnMain(() => { action(); return 0; }, timeout);

        private static T OnMain<T>(Func<T> func, TimeSpan? timeout = null)
        {
            var looper = Looper.MainLooper;
            if (looper.IsCurrentThread) return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            looper.Post(() => { try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); } });
            if (!done.Task.Wait(timeout ?? TimeSpan.FromSeconds(30)) ) throw new TimeoutException("The app's main thread does not answer.");
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Counts the HTTP requests in flight (from HttpClient and HttpWebRequest alike).</summary>
        private class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            private static int inFlight;
            private static long lastEnd;
            public static int InFlight => Volatile.Read(ref inFlight);
            public static DateTime LastEnd => new DateTime(Interlocked.Read(ref lastEnd), DateTimeKind.Utc);

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this, (name, a, b) => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key.EndsWith(".Start")) Interlocked.Increment(ref inFlight);
                else if (e.Key.EndsWith(".Stop")) { if (Interlocked.Decrement(ref inFlight) < 0) Interlocked.Exchange(ref inFlight, 0); Interlocked.Exchange(ref lastEnd, DateTime.UtcNow.Ticks); }
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
