/*
 * Drives the Doctor app through a TestPhone and checks the screen text that Start, Do, Restart and
 * WaitFor hand back. Each test builds its own phone from the app name plus either a server path on
 * the test server or an anonymous settings object. Generic-build tests start with no server and
 * reach one by typing the test server's https authority plus a path, so Host and Connect can only
 * run once the phone exists. Some tests touch static state:
 * LatestVersionImplementation.StoreVersion is put back in a finally, Crashes.SentReports is
 * counted relative to its value at the start, and Phone.Ended is only read.
 */
using System;
using System.Linq;
using AndroidHost;
using Android.OS;
using ElvaDexServer;
using ElvaDex.Mobile.Doctor.Resx;
using Microsoft.AppCenter.Crashes;
using Plugin.LatestVersion;
using Xunit;

namespace ElvaDex.Tests
{
    /// <summary>The Doctor app's server, bookmarks, settings, language, about, login screen, version check and crash-report jobs.</summary>
    public class DoctorSettingsTests
    {
        /// <summary>The generic build: no server of its own, the user types one.</summary>
        static readonly object Generic = new { GenericApp = true, ElvaDexServerUrl = "" };

        /// <summary>The server stand-in's https address as a user types it (the app puts https:// before it).</summary>
        static string Host(TestPhone phone, string path) => new Uri(phone.Store.HttpsUrl).Authority + "/" + path;

        /// <summary>
        /// Signs in as doctor with the seeded password, chooses a PIN and enters 1234 twice. It
        /// returns the screen after the eighth digit, which the generic test expects to show
        /// Studies.
        /// </summary>
        static string SignInWithPin(TestPhone phone)
        {
            phone.Do("type Username doctor", "type Password Password1!", "tap Sign in", "tap Use PIN");
            return phone.Do("tap 1", "tap 2", "tap 3", "tap 4", "tap 1", "tap 2", "tap 3", "tap 4");
        }

        /// <summary>
        /// Types only host and path into the entry whose placeholder is app.imaging-portal.example.
        /// Callers then wait for the next screen with WaitFor rather than relying on the text this
        /// returns.
        /// </summary>
        static string Connect(TestPhone phone, string host) => phone.Do("type app.imaging-portal.example " + host, "tap Connect");

        [Fact]
        public void GenericAppConnectsToATypedServerOverHttps()
        {
            // Generic leaves ElvaDexServerUrl empty, so Start shows the connect page instead of a
            // login.
            using var phone = new TestPhone("doctor", settings: Generic);
            Assert.Contains("Connect to server", phone.Start());
            var host = Host(phone, "plain");
            Connect(phone, host);
            // A successful connect shows the server's logo loaded over https from the typed host.
            var screen = phone.WaitFor($"(image https://{host}/logo.png)");
            Assert.Contains("ElvaDex Demo Server", screen);
            Assert.Contains("Studies", SignInWithPin(phone));
        }

        [Fact]
        public void GenericAppConnectChecksTheAddressAndTheServerVersion()
        {
            // Supported version 4.0 is set so that the third attempt, at a live address, fails the
            // version check instead of connecting.
            using var phone = new TestPhone("doctor", settings: new { GenericApp = true, ElvaDexServerUrl = "", ElvaDexSupportedVersion = "4.0" });
            phone.Start();
            Assert.Contains(AlertMessages.EmptyUrl, phone.Do("tap Connect"));
            Assert.Contains(AlertMessages.UnableToConnectServer, phone.Do("answer OK", "type app.imaging-portal.example 127.0.0.1:1", "tap Connect"));
            Assert.Contains(AlertMessages.ElvaDexNotSupported, phone.Do("answer OK", "type app.imaging-portal.example " + Host(phone, "plain"), "tap Connect"));
            // After the last refusal the app is still on the connect page.
            Assert.Contains("[Connect]", phone.Do("answer OK"));
        }

        [Fact]
        public void BookmarksAddSelectDeleteRefreshAndDeepLink()
        {
            using var phone = new TestPhone("doctor", settings: Generic);
            phone.Start();
            // Both bookmarks point at the same test server and differ only by path, plain and
            // forcemfa. The forcemfa one is later tapped by that name.
            string plain = Host(phone, "plain"), other = Host(phone, "forcemfa");
            Connect(phone, plain);
            phone.WaitFor("[Sign in]");
            SignInWithPin(phone);
            // The PIN prompt after Restart shows that credentials were stored for the plain
            // server.
            Assert.Contains(PinPageResources.EnterAccountPinLabel, phone.Restart());
            // Cancel dismisses the PIN prompt before Bookmarks is opened and the second server is
            // added.
            phone.Do("tap Cancel", "tap Bookmarks", "tap Add", "type server.example " + other);
            var screen = phone.Do("tap Add");
            Assert.Contains("- (image https://" + plain, screen);
            Assert.Contains("- (image https://" + other, screen);
            // Moving to the other server drops the stored credentials and the PIN: the next start asks for no PIN.
            Assert.Contains("Scheduled maintenance", phone.Do("tap forcemfa"));
            screen = phone.Restart();
            Assert.DoesNotContain(PinPageResources.EnterAccountPinLabel, screen);
            Assert.Contains($"(image https://{other}/logo.png", screen);
            // Deleting the current server makes the first one left current.
            screen = phone.Do("tap Bookmarks", "tap Delete #2", "refresh");
            Assert.DoesNotContain(other, screen);
            Assert.Contains($"(image https://{plain}/logo.png", phone.Do("back"));
            // The LoadBookmark deep link opens the Bookmarks page showing the given address, even
            // though that bookmark was just deleted.
            screen = phone.Do("open LoadBookmark " + other);
            Assert.Contains("Bookmarks", screen);
            Assert.Contains("https://" + other, screen);
        }

        [Fact]
        public void BookmarkOfAServerGoneOfflineIsMarkedAndOffersRefresh()
        {
            using var phone = new TestPhone("doctor", settings: Generic);
            phone.Start();
            var plain = Host(phone, "plain");
            // A second server host is started so its bookmark can go offline while the phone's own
            // server keeps running.
            var gone = ElvaDexServerHost.Start(0, 0);
            var goneHost = new Uri(ElvaDexServerHost.Store.HttpsUrl).Authority;
            Connect(phone, plain);
            phone.WaitFor("[Sign in]");
            phone.Do("tap Bookmarks", "tap Add", "type server.example " + goneHost, "tap Add");
            // The host is stopped only after its bookmark was added, so the next refresh finds it
            // unreachable.
            gone.StopAsync().GetAwaiter().GetResult();
            var screen = phone.Do("refresh");
            // An unreachable bookmark row shows the broken-image icon, the name ElvaDex Radiology,
            // its https address and "Unable to connect".
            Assert.Contains($"- (image ic_broken_image.png) | ElvaDex Radiology | https://{goneHost} | Unable to connect", screen);
            Assert.Contains("This server is offline.\n[Refresh] [Cancel]", phone.Do("tap " + goneHost));
        }

        [Fact]
        public void SettingsSwitchesLanguageAndChangePassword()
        {
            // With serverPath plain the app has a fixed server, so Start goes to the login page
            // with no connect step.
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignInWithPin(phone);
            var screen = phone.Do("tap Menu", "tap Settings");
            Assert.Contains("Sign in with a PIN code. | Switch: on", screen);
            Assert.Contains("[English (AU)]", screen);
            // Toggle 1 is the fingerprint switch. Turning it on asks for a touch and turns the PIN
            // switch off, so only one method is on.
            screen = phone.Do("toggle 1", "answer Touch sensor");
            Assert.Contains("Sign in with your fingerprint. | Switch: on", screen);
            Assert.Contains("Sign in with a PIN code. | Switch: off", screen);
            // Toggle 2 turns PIN back on. That needs a new PIN, 5678 entered twice, and turns
            // fingerprint off.
            screen = phone.Do("toggle 2", "tap 5", "tap 6", "tap 7", "tap 8", "tap 5", "tap 6", "tap 7", "tap 8");
            Assert.Contains("Sign in with your fingerprint. | Switch: off", screen);
            Assert.Contains("Sign in with a PIN code. | Switch: on", screen);
            // Tapping the current language lists the choices; back leaves without changing it.
            Assert.Contains("Tiếng Việt", phone.Do("tap English (AU)"));
            // Entries 1 to 3 are the current password, the new one and its repeat.
            phone.Do("back", "tap Change password", "type 1 Password1!", "type 2 Password2!", "type 3 Password2!");
            Assert.Contains(PasswordResetResources.PasswordChanged, phone.Do("tap Change password"));
            Assert.Equal("Password2!", phone.Store.User("Doctor", "doctor").Password);
        }

        [Fact]
        public void LanguageSwitchesToVietnameseAndBack()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            // A language choice takes effect only after Done and a Yes to the confirm alert, and
            // then the login page is shown in Vietnamese.
            var screen = phone.Do("tap Language", "tap Tiếng Việt", "tap Done", "answer Yes");
            Assert.Contains("[Đăng nhập]", screen);
            Assert.Contains("Entry[Tên người dùng]", screen);
            // The chosen language is still in use after a restart.
            Assert.Contains("[Đăng nhập]", phone.Restart());
            screen = phone.Do("tap Language", "tap English (AU)", "tap " + ButtonTexts.Done, "answer " + ButtonTexts.Yes);
            Assert.Contains("[Sign in]", screen);
            Assert.Contains("Entry[Username]", screen);
        }

        [Fact]
        public void AboutShowsTheVersionAndAHelpPage()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignInWithPin(phone);
            // About shows the version name and build in the form "Version: 1.0 (1)".
            Assert.Contains("Version: 1.0 (1)", phone.Do("tap Menu", "tap About"));
            var screen = phone.Do("tap Medical disclaimer");
            // The help page opens in a WebView at the server's http address, HttpUrl rather than
            // HttpsUrl, under the server path.
            Assert.Contains($"WebView: {phone.Store.HttpUrl}/plain/help/medical-disclaimer", screen);
            Assert.Contains("not for primary diagnosis", screen);
        }

        [Fact]
        public void LoginScreenShowsTheServersBannerAndPopUp()
        {
            using var phone = new TestPhone("doctor");
            // ShowLoginPopUp is seeded before Start so that the first load of the login page
            // already shows the server's pop-up alert.
            phone.Store.Seed.Doctor["ShowLoginPopUp"] = true;
            var screen = phone.Start();
            Assert.Contains("Scheduled maintenance on Sunday 02:00-04:00. | [ic_btn_close.png]", screen);
            Assert.Contains("== alert ==\nImages are for review only", screen);
            // OK clears the pop-up, and the banner's close icon removes the banner.
            Assert.DoesNotContain("Scheduled maintenance", phone.Do("answer OK", "tap ic_btn_close.png"));
        }

        [Fact]
        public void OutdatedAppShowsUpdateAlertOpensStoreAndCloses()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            // A store version of 1.1, above the app's 1.0, brings up the update alert. The value
            // is static, so the finally puts it back for later tests.
            LatestVersionImplementation.StoreVersion = "1.1";
            try
            {
                Assert.Contains("== alert: New version ==", phone.Start());
                // Choosing UpdateApp opens the Play Store page for the app's package id and then
                // ends the app.
                Assert.Contains("» Store: https://play.google.com/store/apps/details?id=com.peltator.elvadex.mobile.forms", phone.Do("answer " + AlertMessages.UpdateApp));
                Assert.True(Phone.Ended);
            }
            finally { LatestVersionImplementation.StoreVersion = null; }
        }

        [Fact]
        public void UncaughtErrorIsOfferedAsCrashReportOnTheNextStart()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            // SentReports is static and keeps counts from earlier tests, so every count below is
            // relative to this value.
            var sent = Crashes.SentReports.Count;
            // Throwing from an action posted to the main looper makes an uncaught error; WaitIdle
            // lets it run before the restart.
            Looper.MainLooper.Post(() => throw new InvalidOperationException("crash dismissed"));
            Phone.WaitIdle();
            Assert.Contains(AlertMessages.CrashReportQuestion, phone.Restart());
            // Back dismisses the question without an answer, and the next start does not ask again
            // about the same crash.
            phone.Do("back");
            Assert.DoesNotContain(AlertMessages.CrashReportQuestion, phone.Restart());
            // Expected counts are cumulative against the start value: DontSend adds none, Send
            // adds one and AlwaysSend one more, giving 0, 1 and 2.
            foreach (var (answer, count) in new[] { (AlertMessages.DontSend, 0), (AlertMessages.Send, 1), (AlertMessages.AlwaysSend, 2) })
            {
                Looper.MainLooper.Post(() => throw new InvalidOperationException("crash " + answer));
                Phone.WaitIdle();
                Assert.Contains(AlertMessages.CrashReportQuestion, phone.Restart());
                phone.Do("answer " + answer);
                Assert.Equal(sent + count, Crashes.SentReports.Count);
            }
            // The latest sent report is the one from the AlwaysSend round.
            Assert.EndsWith("crash " + AlertMessages.AlwaysSend, Crashes.SentReports.Last().Exception.Message);
            // Four errors were thrown: one dismissed and three answered. All of them were caught
            // in phone.Errors and are removed from it here.
            Assert.Equal(4, phone.Errors.RemoveAll(e => e.Message.StartsWith("crash ")));
        }
    }
}
