// Stand-in for Xamarin.Essentials' Android build: what the device does for the app (Browser,
// Launcher, Email, Clipboard), shown on the device screen.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceScreen;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode { SystemPreferred, External }

    public static class Browser
    {
        public static Task OpenAsync(string uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentNullException(nameof(uri));
            // Only shows the address on the device screen; Xamarin.Essentials opens a browser.
            Screen.Notice("Browser: " + new Uri(uri).AbsoluteUri);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Screen.Notice("Launcher: " + (uri ?? throw new ArgumentNullException(nameof(uri))).AbsoluteUri);
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public List<string> To { get; set; } = new List<string>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            Screen.Notice("Email: to " + string.Join(", ", message?.To ?? new List<string>()));
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            // The text is only shown on the device screen, not set on the system clipboard as in
            // Xamarin.Essentials.
            Screen.Notice("Clipboard: " + text);
            return Task.CompletedTask;
        }
    }
}
