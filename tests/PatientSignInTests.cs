/*
 * Tests each step of the Patient app's sign-in against the test server, through TestPhone commands
 * and the server store's logs and tokens. Open starts the app and closes the welcome dialog.
 * SignIn types the credentials after a first command that defaults to "screen". Loaded waits until
 * a study name is visible, so that requests have finished before assertions or disposal. SignIns
 * counts the exact "signed in" log lines for a user, which lets a test tell a fresh password
 * sign-in from a token refresh or a refused attempt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace ElvaDex.Tests
{
    /// <summary>The Patient app's sign-in jobs: login screen, sign-in and its errors, MFA, PIN and fingerprint, token link, sign out.</summary>
    public class PatientSignInTests
    {
        /// <summary>
        /// Screen markers for the studies heading, the login page's username field and the PIN
        /// prompt, used to tell which page is showing.
        /// </summary>
        const string Studies = "== Studies ==", Login = "Entry[Username]", Pin = "Enter account PIN";

        /// <summary>Starts the app and closes the welcome dialog it shows over the login screen.</summary>
        static TestPhone Open(string server = "plain", object settings = null)
        {
            // settings is an object of app settings; the unreachable-server test uses it to point
            // the app at a closed port.
            var phone = new TestPhone("patient", settings, server);
            phone.Start();
            phone.Do("tap I understand");
            return phone;
        }

        static string SignIn(TestPhone phone, string user, string password = "Password1!", string first = "screen") =>
            phone.Do(first, "type Username " + user, "type Password " + password, "tap Sign in");

        /// <summary>Waits until the studies list has loaded, as the user sees it, so that no request of this app is left running.</summary>
        static string Loaded(TestPhone phone, string answer = "screen")
        {
            // answer replies to the quick sign-in offer or prompt shown after sign-in; it stays
            // "screen" when nothing needs an answer.
            phone.Do(answer);
            // The study's name shows only once the list has its contents, not just its heading.
            phone.WaitFor("CT Chest with contrast");
            return phone.Do("screen");
        }

        /// <summary>
        /// Taps one key per character, so "1357" is four taps on the keypad.
        /// </summary>
        static void Digits(TestPhone phone, string pin) { foreach (var d in pin) phone.Do("tap " + d); }

        /// <summary>
        /// Only exact lines count, so "patient2 signed in with TOTP" adds nothing to SignIns for
        /// "patient2".
        /// </summary>
        static int SignIns(TestPhone phone, string user) => phone.Store.Logs.Count(l => l == user + " signed in");

        [Fact]
        public void LoginScreenShowsTheBannerTheWelcomeDialogAndThePopUp()
        {
            // Open is not used here because this test checks the welcome dialog before it is
            // closed.
            using var phone = new TestPhone("patient");
            var screen = phone.Start();
            Assert.Contains("New: share your scans", screen);
            Assert.Contains("Welcome to ElvaDex", screen);
            phone.Do("toggle 1", "tap I understand");
            phone.WaitFor("Your results are ready 24 hours");
            // Closing the banner with its close icon must remove the banner text.
            screen = phone.Do("answer OK", "tap ic_btn_close.png");
            Assert.DoesNotContain("New: share your scans", screen);
            phone.Restart();
            Assert.DoesNotContain("Welcome to ElvaDex", phone.WaitFor("Your results are ready 24 hours"));
        }

        [Fact]
        public void SignInOffersAQuickSignInAndOpensTheStudies()
        {
            using var phone = Open();
            Assert.Contains("Use Fingerprint to sign in?", SignIn(phone, "patient"));
            var screen = Loaded(phone, "answer No");
            Assert.Contains(Studies, screen);
            Assert.Contains("ElvaDex Radiology North", screen);
        }

        [Fact]
        public void EmptyFieldsAreCheckedBeforeSigningIn()
        {
            using var phone = Open();
            // Each empty field is reported by an alert before any request is made, which the check
            // on the log at the end confirms.
            Assert.Contains("Please enter a username.", phone.Do("tap Sign in"));
            Assert.Contains("Please enter a password.", phone.Do("answer OK", "type Username patient", "tap Sign in"));
            Assert.DoesNotContain(phone.Store.Logs, l => l.Contains("sign"));
        }

        [Fact]
        public void WrongPasswordsAreNotKeptAndTheThirdOffersAPasswordReset()
        {
            using var phone = Open();
            var screen = SignIn(phone, "patient", "wrong");
            Assert.Contains("Unable to sign in. Please try again.", screen);
            // The password field must be emptied after a failure, and the secure store must hold
            // no password either.
            Assert.Contains("Entry[Password]: \n", phone.Do("answer OK"));
            Assert.Null(DependencyService.Get<ISecurityKeyService>().GetAsync(SettingsEnum.Password).Result);
            SignIn(phone, "patient", "wrong");
            // The third failure, reached after closing the second alert, offers a password reset
            // that opens the browser at the account recovery page.
            screen = SignIn(phone, "patient", "wrong2", "answer OK");
            Assert.Contains("Forgot your password?", screen);
            Assert.Contains("» Browser: " + phone.Store.HttpUrl.TrimEnd('/') + "/plain/recover-register-account", phone.Do("answer Reset my password"));
        }

        [Fact]
        public void RestrictedAccountOpensItsReactivatePage()
        {
            using var phone = Open();
            Assert.Contains("== confirm: Access restricted ==", SignIn(phone, "patient5"));
            var screen = phone.Do("answer Reactivate account");
            Assert.Contains("WebView: " + phone.Store.HttpUrl.TrimEnd('/') + "/plain/reactivate", screen);
        }

        [Fact]
        public void AccountToActivateOpensItsActivationPage()
        {
            using var phone = Open();
            Assert.Contains("Your account must be activated first.", SignIn(phone, "patient4"));
            Assert.Contains("/plain/activate/", phone.Do("answer OK"));
            // The activation alert must not count as a sign-in.
            Assert.Equal(0, SignIns(phone, "patient4"));
        }

        [Fact]
        public void UnreachableServerShowsTheConnectionError()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves a port
            // with nothing listening, so the app's connection is refused rather than left waiting.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // No server path is given, and the settings object points the app straight at the
            // closed port.
            using var phone = Open(null, new { ElvaDexServer = "http://127.0.0.1:" + port });
            var screen = SignIn(phone, "patient");
            Assert.Contains("Unable to connect", screen);
            Assert.Contains("Connection refused", screen);
        }

        [Fact]
        public void LockedUserIsStoppedByTheDetailsCheck()
        {
            using var phone = Open();
            SignIn(phone, "patient6");
            // After the quick sign-in offer is declined, the account details check refuses this
            // user, and OK returns to login without the studies list.
            Assert.Contains("Unable to retrieve your account.", phone.Do("answer No"));
            var screen = phone.Do("answer OK");
            Assert.Contains(Login, screen);
            Assert.DoesNotContain(Studies, screen);
        }

        [Fact]
        public void MfaCodeIsResentSwitchedAndVerified()
        {
            using var phone = Open();
            // The first MFA step shows the masked phone number the code went to.
            Assert.Contains("+61 ****3444", SignIn(phone, "patient2"));
            Assert.Contains("A code has been sent", phone.Do("tap Resend"));
            Assert.Contains("Enter the code from your authenticator app.", phone.Do("answer OK", "tap Use alternative method"));
            // CurrentCode reads the code the server expects at this moment, so the test needs no
            // authenticator.
            phone.Do("type Enter code " + phone.Store.CurrentCode("patient2"), "tap Verify");
            Assert.Contains(Studies, Loaded(phone, "answer No"));
            Assert.Contains("patient2 signed in with TOTP", phone.Store.Logs);
        }

        [Fact]
        public void ForcedMfaRegistersAMobileNumber()
        {
            using var phone = Open("forcemfa");
            phone.WaitFor("Your results are ready");
            phone.Do("answer OK");
            Assert.Contains("Add phone number", SignIn(phone, "patient7"));
            var screen = phone.Do("pick select country Australia", "type 1 0412 345 678", "tap Next");
            // The confirmation ends with 412345678, which is the typed number without its spaces
            // and leading 0.
            Assert.Contains("sent to your mobile number.412345678", screen);
            phone.Do("type Enter code " + phone.Store.CurrentCode("patient7"), "tap Verify");
            Loaded(phone, "answer No");
            Assert.Contains("SMS MFA registered for patient7", phone.Store.Logs);
        }

        [Fact]
        public void ForcedMfaRegistersAnAuthenticatorApp()
        {
            using var phone = Open("forcemfa");
            phone.WaitFor("Your results are ready");
            phone.Do("answer OK");
            SignIn(phone, "patient8");
            var screen = phone.Do("tap Next");
            Assert.Contains("2. Scan this QR code with the app.\n(image stream)", screen);
            // The platform reads the QR code's stream, and closes it, each time it loads the image.
            var qr = (IStreamImageSource)HeadlessPlatform.ShownPages().Last().FindByName<Image>("imgQR").Source;
            // Reading twice checks that each GetStreamAsync call returns a new stream that still
            // decodes as an image.
            for (var i = 0; i < 2; i++)
                using (var stream = qr.GetStreamAsync().Result)
                using (var png = new System.IO.MemoryStream())
                {
                    stream.CopyTo(png);
                    Assert.NotNull(SkiaSharp.SKBitmap.Decode(png.ToArray()));
                }
            // The secret is cut from the server log line after "secret " and without the closing
            // parenthesis, so it can be compared with what Copy puts on the clipboard.
            var secret = phone.Store.Logs.Last(l => l.StartsWith("TOTP code for patient8")).Split("secret ")[1].TrimEnd(')');
            Assert.Contains("» Clipboard: " + secret, phone.Do("tap Copy", "answer OK"));
            phone.Do("tap Next", "type Enter code " + phone.Store.CurrentCode("patient8"), "tap Verify");
            Assert.Contains(Studies, Loaded(phone, "answer No"));
            Assert.Contains("TOTP MFA registered for patient8", phone.Store.Logs);
        }

        [Fact]
        public void PinRefreshesTheTokenAtNextStartAndCancelOnResumeGoesToLogin()
        {
            using var phone = Open();
            // This list is handed to TestPhone.OffMain before each PIN entry and must still be
            // empty at the end of the test.
            var offMain = new List<string>();
            SignIn(phone, "patient");
            phone.Do("answer Use PIN");
            TestPhone.OffMain(offMain);
            // Eight taps make two four-digit entries: 1357, then 2468 as its confirmation. They
            // differ, so after OK the app asks to set the PIN again, and 13571357 then matches.
            Digits(phone, "13572468");
            Assert.Contains("Set account PIN", phone.Do("answer OK"));
            Digits(phone, "13571357");
            Loaded(phone);
            // Single also checks that the first sign-in left exactly one token for this user.
            var first = phone.Store.Tokens.Values.Single(t => t.User.Username == "patient");
            // After a restart, the app asks for the PIN instead of the password.
            Assert.Contains(Pin, phone.Restart());
            TestPhone.OffMain(offMain);
            phone.Do("tap I understand");
            // 9999 is a wrong PIN, and it is reported with the mismatch text.
            Digits(phone, "9999");
            Assert.Contains("The PINs do not match.", phone.Do("screen"));
            phone.Do("answer OK");
            Digits(phone, "1357");
            Assert.Contains(Studies, Loaded(phone));
            // The right PIN after a restart must replace the token: the first token is revoked,
            // yet the sign-in count stays 1, so the PIN refresh is not a new password sign-in.
            Assert.True(first.Revoked);
            Assert.Equal(1, SignIns(phone, "patient"));
            Assert.Contains(Pin, phone.Do("sleep", "resume"));
            TestPhone.OffMain(offMain);
            // Revoking every token on the server makes the next PIN entry fail, which must send
            // the app back to login.
            foreach (var t in phone.Store.Tokens.Values) t.Revoked = true;
            Digits(phone, "1357");
            Assert.Contains("Unable to sign in. Please try again.", phone.Do("screen"));
            Assert.Contains(Login, phone.Do("answer OK"));
            SignIn(phone, "patient", first: "tap I understand");
            Loaded(phone);
            Assert.Contains(Pin, phone.Do("sleep", "resume"));
            // Cancel on the PIN prompt after resume leads to the login page.
            Assert.Contains(Login, phone.Do("tap Cancel"));
            Assert.Empty(offMain);
        }

        [Fact]
        public void FingerprintSignsInWithTheStoredPasswordWhereMfaIsOff()
        {
            using var phone = Open("nomfa");
            SignIn(phone, "patient");
            phone.Do("answer Use Fingerprint");
            Assert.Contains(Studies, Loaded(phone, "answer Touch sensor"));
            // With MFA off, the fingerprint stores the password; at restart the fingerprint prompt
            // appears, and a touch signs in again with it, so the count reaches 2.
            Assert.Contains("== fingerprint", phone.Restart());
            Assert.Contains(Studies, Loaded(phone, "answer Touch sensor"));
            Assert.Equal(2, SignIns(phone, "patient"));
            Assert.Contains(Studies, phone.Do("sleep", "resume", "answer Touch sensor"));
            // Resuming with the fingerprint must not push a second MainPage onto the navigation
            // stack.
            Assert.Single(Application.Current.MainPage.Navigation.NavigationStack.OfType<ElvaDex.Mobile.Patient.Pages.MainPage>());
            Assert.Contains(Login, phone.Do("sleep", "resume", "answer Cancel"));
        }

        [Fact]
        public void TokenLinkSignsIn()
        {
            using var phone = Open();
            // "open" hands the app a deep link carrying the token, as a link from outside the app
            // would.
            phone.Do("open LoadFromToken patient-link-token");
            phone.WaitFor("Use Fingerprint to sign in?");
            Assert.Contains(Studies, Loaded(phone, "answer No"));
            Assert.Equal(1, SignIns(phone, "patient"));
        }

        [Fact]
        public void SignOutFromTheMenuEndsTheSession()
        {
            using var phone = Open();
            SignIn(phone, "patient");
            Loaded(phone, "answer No");
            Assert.Contains(Login, phone.Do("tap Menu", "tap Sign out"));
            // Sign out must clear the static session manager and revoke every token on the server.
            Assert.Null(RaltaBex.SessionManager);
            Assert.Contains("patient signed out", phone.Store.Logs);
            Assert.All(phone.Store.Tokens.Values, t => Assert.True(t.Revoked));
        }
    }
}
