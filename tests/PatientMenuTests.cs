/*
 * Drives the Patient app through a scripted TestPhone against the test server's "plain" path, with
 * one xUnit fact per menu feature. SignedIn builds a phone, lets a caller change its files before
 * Start, then signs in with the fingerprint quick sign-in and waits for the studies heading, so
 * each test that uses it begins on the studies list. The update and crash-report tests set static
 * fields on the version-check and crash libraries before Start. The update test restores its field
 * in a finally block, so later tests do not see a newer store version.
 */
using System;
using System.IO;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Plugin.LatestVersion;
using Xunit;

namespace ElvaDex.Tests
{
    /// <summary>The Patient app's menu, settings, language, about, version check and crash-report prompt.</summary>
    public class PatientMenuTests
    {
        private static string Web(TestPhone phone) => phone.Store.HttpUrl.TrimEnd('/') + "/plain";

        /// <summary>
        /// The hook runs after the phone is built but before Start, the last point at which files
        /// read at start-up can still be changed; null skips it.
        /// </summary>
        private static TestPhone SignedIn(Action<TestPhone> before = null)
        {
            var phone = new TestPhone("patient", serverPath: "plain");
            before?.Invoke(phone);
            phone.Start();
            // Closes the welcome dialog, signs in, accepts the fingerprint offer and answers the
            // sensor prompt, in the order those screens appear.
            phone.Do("tap I understand", "type Username patient", "type Password Password1!", "tap Sign in",
                "answer Use Fingerprint", "answer Touch sensor");
            // Waiting for the heading keeps the test from acting on a page that is still loading.
            phone.WaitFor("== Studies ==");
            return phone;
        }

        [Fact]
        public void PatientMenuOpensEachSection()
        {
            using var phone = SignedIn();
            var s = phone.Do("tap Menu", "tap My account");
            Assert.Contains("/account", s);
            Assert.Contains("jane@elvadex.example", s); // the account page knows the session only through the token exchange
            s = phone.Do("tap Menu", "tap Book an appointment");
            Assert.Contains("== Booking ==", s);
            Assert.Contains("Choose a site and a time.", s);
            // Help is expected to leave the app for the browser at the help-centre page under the
            // web base, rather than open a page inside the app.
            Assert.Contains("» Browser: " + Web(phone) + "/help-centre", phone.Do("tap Menu", "tap Help"));
            Assert.Contains("Switch:", phone.Do("tap Menu", "tap Settings"));
            Assert.Contains("[GDPR]", phone.Do("tap Menu", "tap About"));
            Assert.Contains("CT Chest with contrast", phone.Do("tap Menu", "tap Studies"));
            Assert.Contains("Entry[Username]", phone.Do("tap Menu", "tap Sign out"));
        }

        [Fact]
        public void PatientBookingOpensTheExternalPageWhenTheSettingsSaySo()
        {
            string page = null;
            using var phone = SignedIn(p =>
            {
                // The settings file in the phone's data folder is edited before Start so that the
                // app reads the external booking switch and page when it starts.
                var file = Path.Combine(p.DataRoot, "assets", "PatientSettings.json");
                var json = JObject.Parse(File.ReadAllText(file));
                json["ExternalBookingEnabled"] = true;
                // page is assigned inside the lambda so that the assertions below can compare the
                // WebView address with it.
                json["ExternalBookingPage"] = page = p.Store.HttpUrl.TrimEnd('/') + "/sites/north";
                File.WriteAllText(file, json.ToString());
            });
            var s = phone.Do("tap Menu", "tap Book an appointment");
            // The "<" in the heading marks a page with a back button, which the final "back" uses
            // to return to the studies list.
            Assert.Contains("== < Booking ==", s);
            Assert.Contains("WebView: " + page, s);
            Assert.Contains("Open Monday to Friday", s);
            Assert.Contains("== Studies ==", phone.Do("back"));
        }

        [Fact]
        public void PatientSettingsSwitchPinAndBiometrics()
        {
            using var phone = SignedIn();
            // Turning the PIN on asks for the PIN twice; entering 1234 both times sets it, and the
            // screen then shows fingerprint off and PIN on, so the two switches are expected to
            // exclude each other.
            phone.Do("tap Menu", "tap Settings", "toggle PIN code");
            var s = phone.Do("tap 1", "tap 2", "tap 3", "tap 4", "tap 1", "tap 2", "tap 3", "tap 4");
            Assert.Contains("Sign in with your fingerprint. | Switch: off", s);
            Assert.Contains("Sign in with a PIN code. | Switch: on", s);
            // Sleeping and resuming must lock the app behind the new PIN.
            Assert.Contains("Enter account PIN", phone.Do("sleep", "resume"));
            phone.Do("tap 1", "tap 2", "tap 3", "tap 4");
            // A failed fingerprint match must leave the fingerprint switch off; the matching touch
            // then turns it on and turns the PIN off.
            Assert.Contains("Sign in with your fingerprint. | Switch: off", phone.Do("toggle fingerprint", "answer Wrong finger"));
            s = phone.Do("toggle fingerprint", "answer Touch sensor");
            Assert.Contains("Sign in with your fingerprint. | Switch: on", s);
            Assert.Contains("Sign in with a PIN code. | Switch: off", s);
        }

        [Fact]
        public void PatientLanguageSwitchesToVietnameseAndBackWithTheServersText()
        {
            using var phone = SignedIn();
            // After the language change is confirmed, the app returns to the studies list, and the
            // report alert below is expected to use the server's text in the chosen language.
            phone.Do("tap Menu", "tap Settings", "tap English", "tap Tiếng Việt", "tap Done");
            Assert.Contains("== Studies ==", phone.Do("answer Yes"));
            Assert.Contains("Đang lấy ca chụp", phone.Do("tap XR Chest"));
            var s = phone.Do("tap I understand", "tap ic_btn_report.png");
            Assert.Contains("== alert: Kết quả không khả dụng ==", s);
            Assert.Contains("Báo cáo của bạn chưa có. Vui lòng kiểm tra lại sau.", s);
            phone.Do("answer OK", "tap Menu", "tap Settings", "tap Tiếng Việt", "tap English", "tap Done", "answer Yes");
            // The first tap on XR Chest after a language change may show the retrieval notice
            // again; closing it only when it appears keeps the test independent of the poll
            // timing.
            if (phone.Do("tap XR Chest").Contains("[I understand]")) phone.Do("tap I understand"); // still being retrieved
            s = phone.Do("tap ic_btn_report.png");
            Assert.Contains("== alert: Report unavailable ==", s);
            Assert.Contains("Your report is not available yet.", s);
        }

        [Fact]
        public void PatientAboutOpensALegalPageInTheApp()
        {
            using var phone = SignedIn();
            phone.Do("tap Menu", "tap About");
            var s = phone.Do("tap Legal notices");
            Assert.Contains("WebView: " + Web(phone) + "/about/legal-notices", s);
            Assert.Contains("open-source software", s);
            Assert.Contains("== About ==", phone.Do("back"));
        }

        [Fact]
        public void PatientUpdateAlertOpensTheStoreAndClosesTheApp()
        {
            using var phone = new TestPhone("patient", serverPath: "plain");
            // Setting StoreVersion makes the version check see a newer store version, so the
            // update alert appears at Start.
            LatestVersionImplementation.StoreVersion = "1.1";
            try
            {
                Assert.Contains("== alert: New version ==", phone.Start());
                Assert.Contains("» Store: https://play.google.com/store/apps/details?id=com.peltator.elvadex.mobile.patient", phone.Do("answer Update app"));
                // After the store page opens, the app is expected to end, which the host phone
                // records in Ended.
                Assert.True(AndroidHost.Phone.Ended);
            }
            finally { LatestVersionImplementation.StoreVersion = null; }
        }

        [Fact]
        public void PatientCrashReportIsSentAsTheUserAnswers()
        {
            using var phone = new TestPhone("patient", serverPath: "plain");
            // Counts are taken relative to the current value because SentReports is static and
            // other tests may already have added to it.
            var sent = Crashes.SentReports.Count;
            Crashes.LastSessionCrashReport = new ErrorReport(new InvalidOperationException("last session"));
            Assert.Contains("Send a crash report?", phone.Start());
            // "Always send" is expected to be remembered. The report set before the restart is
            // then sent without a prompt, so the count goes from sent + 1 to sent + 2.
            phone.Do("answer Always send");
            Assert.Equal(sent + 1, Crashes.SentReports.Count);
            Crashes.LastSessionCrashReport = new ErrorReport(new InvalidOperationException("again"));
            Assert.DoesNotContain("Send a crash report?", phone.Restart());
            Assert.Equal(sent + 2, Crashes.SentReports.Count);
        }
    }
}
