// Stand-in for the Android platform that Xamarin.Forms.Platform.Android puts under an app's pages:
// after each piece of main-thread work it enables and lays out the shown pages on a 360x640 screen,
// sends Appearing/Disappearing as pages come and go, loads WebViews, and shows the pages' dialogs
// (DisplayAlert, DisplayActionSheet) on the device screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static class HeadlessPlatform
    {
        public static readonly Rectangle Screen = new Rectangle(0, 0, 360, 640);
        private static Application app;
        private static List<Page> shown = new List<Page>();
        internal static bool Resumed;

        internal static void Attach(Application application)
        {
            app = application;
            shown = new List<Page>();
            Resumed = false;
            // As on Android, a new MainPage shows alone: the modal pages pushed before it are dropped.
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage) && application.NavigationProxy.ModalStack is List<Page> modals) modals.Clear(); };
            app.DescendantAdded += (s, e) => Enable(e.Element);
            Enable(app);
            Looper.MainLooper.AfterWork -= Update;
            Looper.MainLooper.AfterWork += Update;
        }

        /// <summary>Forgets the app, as a new start of the device does.</summary>
        public static void Detach() { app = null; shown = new List<Page>(); Resumed = false; }

        /// <summary>The page on top: the last modal, else the app's main page.</summary>
        public static Page Root => app == null ? null : app.MainPage?.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;

        /// <summary>The pages shown now, from the root to the innermost current page.</summary>
        public static IReadOnlyList<Page> ShownPages()
        {
            var list = new List<Page>();
            void Visit(Page p)
            {
                if (p == null) return;
                list.Add(p);
                if (p is NavigationPage np) Visit(np.CurrentPage);
                else if (p is FlyoutPage fp) { Visit(fp.Detail); if (fp.IsPresented) Visit(fp.Flyout); }
            }
            Visit(Root);
            return list;
        }

        private static void Enable(Element element)
        {
            foreach (var e in new[] { element }.Concat(element.Descendants()))
            {
                // As Android's renderer does, a pop ends after its transition (the next main-loop turn), so the page
                // leaves the stack only then and a push asked for in the meantime still reaches the navigation page.
                if (e is NavigationPage np && !np.IsPlatformEnabled) ((INavigationPageController)np).PopRequested += (s, a) => a.Task = Later();
                if (e is VisualElement v) v.IsPlatformEnabled = true;
                if (e is WebView w) HeadlessWebView.Watch(w);
            }
        }

        private static Task<bool> Later()
        {
            var done = new TaskCompletionSource<bool>();
            Looper.MainLooper.Post(() => done.SetResult(true));
            return done.Task;
        }

        private static void Update()
        {
            if (app == null || !Resumed || Application.Current != app) return;
            var now = ShownPages();
            foreach (var p in now.Where(p => !p.IsPlatformEnabled))
            {
                Enable(p);
                p.DescendantAdded += (s, e) => Enable(e.Element);
            }
            foreach (var p in now)
                if (p == now[0] ? p.Bounds != Screen : p.Width <= 0) p.Layout(Screen);
            var old = shown;
            shown = now.ToList();
            foreach (var p in old.AsEnumerable().Reverse().Where(p => !now.Contains(p))) p.SendDisappearing();
            foreach (var p in now.Where(p => !old.Contains(p))) p.SendAppearing();
        }
    }

    /// <summary>Shows the pages' own dialogs on the device screen and hands back the user's answer.</summary>
    internal static class PageDialogs
    {
        private static readonly object Subscriber = new object();

        public static void Subscribe()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, a) =>
                Ask("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }, choice => a.SetResult(a.Accept != null && choice == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, a) =>
                Ask("actionsheet", a.Title, null, (a.Buttons ?? new string[0]).Concat(new[] { a.Destruction, a.Cancel }).ToArray(), choice => a.SetResult(choice)));
        }

        private static void Ask(string kind, string title, string message, string[] choices, Action<string> answered)
        {
            var dialog = DeviceScreen.Screen.Open(kind, title, message, choices);
            dialog.Result.ContinueWith(t => Looper.MainLooper.Post(() => answered(t.Result)), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    /// <summary>What each WebView shows: a URL source loaded over HTTP (redirects followed hop by hop,
    /// with Navigating and Navigated raised for each), or an HTML source, as text.</summary>
    public static class HeadlessWebView
    {
        private class State { public string Url, Text; public int Generation; }
        private static readonly ConditionalWeakTable<WebView, State> States = new ConditionalWeakTable<WebView, State>();
        private static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(() =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }));

        /// <summary>The address last loaded, or null.</summary>
        public static string UrlOf(WebView view) => States.TryGetValue(view, out var s) ? s.Url : null;
        /// <summary>The text the page shows (tags stripped), or null while nothing is loaded.</summary>
        public static string TextOf(WebView view) => States.TryGetValue(view, out var s) ? s.Text : null;

        internal static void Watch(WebView view)
        {
            if (States.TryGetValue(view, out _)) return;
            States.Add(view, new State());
            view.PropertyChanged += (s, e) => { if (e.PropertyName == WebView.SourceProperty.PropertyName || e.PropertyName == "Uri") Load(view); };
            Load(view);
        }

        private static void Load(WebView view)
        {
            var state = States.GetOrCreateValue(view);
            var generation = ++state.Generation;
            // A WebView kind that keeps its document in a string Uri property (its renderer loads it, also
            // when Source names the same): a data: URI shows its text, a saved file its name, anything else loads as a URL.
            var uri = view.GetType().GetProperty("Uri")?.GetValue(view) as string;
            if (string.IsNullOrEmpty(uri) || view.Source != null && (view.Source as UrlWebViewSource)?.Url != uri) view.Source?.Load(new Delegate(view, view.Source, state, generation));
            else
            {
                var d = new Delegate(view, null, state, generation);
                var m = Regex.Match(uri, @"^data:([^;,]*)(;base64)?,(.*)$", RegexOptions.Singleline);
                var bytes = m.Success ? (m.Groups[2].Success ? Convert.FromBase64String(m.Groups[3].Value) : System.Text.Encoding.UTF8.GetBytes(WebUtility.UrlDecode(m.Groups[3].Value))) : null;
                if (m.Success && (m.Groups[1].Value.StartsWith("text/") || m.Groups[1].Value == "")) d.LoadHtml(System.Text.Encoding.UTF8.GetString(bytes), null);
                else if (m.Success || System.IO.File.Exists(uri)) d.LoadHtml(m.Success ? $"[{m.Groups[1].Value}, {bytes.Length} bytes]" : $"[{System.IO.Path.GetFileName(uri)}, {new System.IO.FileInfo(uri).Length} bytes]", m.Success ? "data:" + m.Groups[1].Value : uri);
                else d.LoadUrl(uri);
            }
        }

        private class Delegate : IWebViewDelegate
        {
            private readonly WebView view; private readonly WebViewSource source; private readonly State state; private readonly int generation;
            public Delegate(WebView view, WebViewSource source, State state, int generation) { this.view = view; this.source = source; this.state = state; this.generation = generation; }

            public void LoadHtml(string html, string baseUrl)
            {
                state.Url = baseUrl;
                state.Text = Strip(html);
                view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, baseUrl ?? "", WebNavigationResult.Success));
            }

            public void LoadUrl(string url) => LoadAsync(url);

            private async void LoadAsync(string url)
            {
                for (var hop = 0; hop < 20 && generation == state.Generation; hop++)
                {
                    var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
                    view.SendNavigating(navigating);
                    if (navigating.Cancel) return;
                    state.Url = url;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    {
                        state.Text = "Cannot open " + url;
                        view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Failure));
                        return;
                    }
                    HttpResponseMessage response;
                    string text;
                    try
                    {
                        response = await Client.Value.GetAsync(uri);
                        var type = response.Content.Headers.ContentType?.MediaType ?? "text/html";
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        text = type.StartsWith("text/") || type.Contains("json") || type.Contains("xml") ? Strip(System.Text.Encoding.UTF8.GetString(bytes)) : $"[{type}, {bytes.Length} bytes]";
                    }
                    catch (Exception e)
                    {
                        if (generation != state.Generation) return;
                        state.Text = "Cannot open " + url + ": " + e.Message;
                        view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Failure));
                        return;
                    }
                    if (generation != state.Generation) return;
                    var code = (int)response.StatusCode;
                    var redirect = code >= 300 && code < 400 && response.Headers.Location != null;
                    if (!redirect) state.Text = text;
                    view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, code < 400 ? WebNavigationResult.Success : WebNavigationResult.Failure));
                    if (!redirect) return;
                    url = new Uri(uri, response.Headers.Location).ToString();
                }
            }
        }

        /// <summary>The text of an HTML page: scripts, styles and tags dropped, entities decoded, blank runs folded.</summary>
        public static string Strip(string html)
        {
            if (html == null) return null;
            var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr|/title)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
            return string.Join("\n", text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));
        }
    }
}
