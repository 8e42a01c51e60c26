/*
 * Runs the Doctor app's sign-in paths end to end on a TestPhone backed by the test server. It
 * checks the screen text after each step and, where a server record matters, the Store's users,
 * tokens, MFA entries and logs. SignIn fills username and password, optionally ticks toggle 1 (the
 * agreement checkbox that forcemfa and the default server need) and taps Sign in. Code reads the
 * current one-time code from the Store, and Pin taps a PIN digit by digit. Seeded users lead to
 * different paths: doctor on plain goes straight through, doctor2 and doctor3 are asked an MFA
 * code, doctor4 a password change, and doctor5 an agreement or authenticator setup.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ElvaDex.Tests
{
    /// <summary>The Doctor app's sign-in jobs, done as a user does them on the phone stand-in.</summary>
    public class DoctorSignInTests
    {
        /// <summary>
        /// These markers are the Studies page title, the fingerprint offer shown after a password
        /// sign-in, and the login page heading.
        /// </summary>
        const string Studies = "Studies ==", Sheet = "Use Fingerprint to sign in?", Login = "Sign in to your account";

        /// <summary>
        /// The toggle comes before the Sign in tap so the agreement is already ticked when the form
        /// is sent.
        /// </summary>
        static string SignIn(TestPhone p, string user, string password = "Password1!", bool accept = false) =>
            p.Do(new[] { "type Username " + user, "type Password " + password }.Concat(accept ? new[] { "toggle 1" } : new string[0]).Append("tap Sign in").ToArray());

        /// <summary>
        /// The code is read from the Store when this is called, so it must follow the step that
        /// issued or resent the code.
        /// </summary>
        static string Code(TestPhone p, string user) => p.Do("type 1 " + p.Store.CurrentCode(user), "tap Verify");

        /// <summary>
        /// Each character of the PIN becomes one "tap" step, so "1234" gives four taps.
        /// </summary>
        static string Pin(TestPhone p, string pin) => p.Do(pin.Select(c => "tap " + c).ToArray());

        [Fact]
        public void SignInChecksItsFieldsRefusesAWrongPasswordAndOffersALoginMethod()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            // Empty fields are checked one at a time, the username first, each with its own alert.
            Assert.Contains("Please enter a Username.", phone.Do("tap Sign in"));
            phone.Do("answer OK", "type Username doctor");
            Assert.Contains("Please enter a Password.", phone.Do("tap Sign in"));
            phone.Do("answer OK");
            Assert.Contains("Unable to login.", SignIn(phone, "doctor", "wrong"));
            // After a refused password the password entry is empty.
            Assert.Contains("Entry[Password]: \n", phone.Do("answer OK"));
            Assert.Contains(Sheet, SignIn(phone, "doctor"));
            Assert.Contains(Studies, phone.Do("answer No"));
            // The menu header shows the signed-in username.
            Assert.Contains("| doctor", phone.Do("tap Menu"));
        }

        [Fact]
        public void FingerprintOnStartAndResumeAcceptedOrCancelledAndAWrongPasswordDropsTheStoredCredentials()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignIn(phone, "doctor");
            // Accepting fingerprint and touching the sensor stores credentials. After that, both
            // Restart and resume from sleep show the fingerprint prompt.
            Assert.Contains(Studies, phone.Do("answer Use Fingerprint", "answer Touch sensor"));
            Assert.Contains("== fingerprint:", phone.Restart());
            Assert.Contains(Studies, phone.Do("answer Touch sensor"));
            phone.Do("sleep");
            Assert.Contains("== fingerprint:", phone.Do("resume"));
            Assert.Contains(Studies, phone.Do("answer Touch sensor"));
            // A stored token the server no longer takes ends the sign-in with one alert.
            foreach (var t in phone.Store.Tokens.Values) t.Revoked = true;
            phone.Restart();
            Assert.Contains("== alert: Error ==", phone.Do("answer Touch sensor"));
            var screen = phone.Do("answer OK");
            Assert.DoesNotContain("== alert", screen);
            Assert.Contains(Login, screen);
            phone.Restart();
            // The fingerprint prompt still appears after the token error, and Cancel leaves the
            // user on the login page.
            Assert.Contains(Login, phone.Do("answer Cancel"));
            // A wrong password typed on the login page drops the stored credentials, so the next
            // start shows no fingerprint prompt.
            SignIn(phone, "doctor", "wrong");
            phone.Do("answer OK");
            screen = phone.Restart();
            Assert.DoesNotContain("== fingerprint:", screen);
            Assert.Contains(Login, screen);
        }

        [Fact]
        public void PinIsSetConfirmedAndAskedOnResumeAndNextStartWhereAWrongOneIsRefused()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignIn(phone, "doctor");
            Assert.Contains("Set account PIN", phone.Do("answer Use PIN"));
            // The PIN is set in two 4-digit entries. A mismatch such as 1234 then 5678 alerts, and
            // OK returns to the Set page.
            Assert.Contains("Confirm account PIN", Pin(phone, "1234"));
            Assert.Contains("doesn't match", Pin(phone, "5678"));
            Assert.Contains("Set account PIN", phone.Do("answer OK"));
            Pin(phone, "1234");
            Assert.Contains(Studies, Pin(phone, "1234"));
            phone.Do("sleep");
            // Resume after sleep asks for the PIN; a wrong one is refused and can be tried again.
            Assert.Contains("Enter account PIN", phone.Do("resume"));
            Assert.Contains("doesn't match", Pin(phone, "9999"));
            phone.Do("answer OK");
            Assert.Contains(Studies, Pin(phone, "1234"));
            Assert.Contains("Enter account PIN", phone.Restart());
            // The list given to TestPhone.OffMain is passed before each PIN sign-in after a
            // restart and must be empty when the test ends.
            var offMain = new List<string>();
            TestPhone.OffMain(offMain);
            Assert.Contains(Studies, Pin(phone, "1234"));
            // Each PIN sign-in validated the stored token and took a fresh one in its place.
            Assert.Equal(2, phone.Store.Tokens.Values.Count(t => t.User.Username == "doctor" && t.Revoked));
            // A stored token the server no longer takes ends the PIN sign-in back on the login screen.
            foreach (var t in phone.Store.Tokens.Values) t.Revoked = true;
            Assert.Contains("Enter account PIN", phone.Restart());
            TestPhone.OffMain(offMain);
            Assert.Contains("== alert: Error ==", Pin(phone, "1234"));
            Assert.Contains(Login, phone.Do("answer OK"));
            Assert.Empty(offMain);
        }

        [Fact]
        public void MfaCodeIsResentAndVerifiedAfterSwitchingMethod()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            // doctor3 starts on the authenticator-app method; the alternative sends the code to a
            // masked mobile number.
            Assert.Contains("Enter the code from your authenticator app.", SignIn(phone, "doctor3"));
            Assert.Contains("sent to your mobile number.+61 ****6789", phone.Do("tap Use alternative method"));
            // Resend issues a new code; Code reads it afterwards, so the resent code is the one
            // verified.
            Assert.Contains("OTP has been sent", phone.Do("tap Resend"));
            phone.Do("answer OK");
            Assert.Contains(Sheet, Code(phone, "doctor3"));
            Assert.Contains(Studies, phone.Do("answer No"));
        }

        [Fact]
        public void AWrongMfaCodeShowsTheServersMessageAndEndsTheSignIn()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignIn(phone, "doctor2");
            // The fixed code 000000 is refused. The server's message is shown, and OK goes back to
            // the login page instead of allowing another try.
            Assert.Contains("The code is incorrect or has expired.", phone.Do("type 1 000000", "tap Verify"));
            Assert.Contains(Login, phone.Do("answer OK"));
        }

        [Fact]
        public void ForcedMfaRegistersAMobileNumberThenVerifiesBySms()
        {
            using var phone = new TestPhone("doctor", serverPath: "forcemfa");
            phone.Start();
            // doctor, who signs in with no MFA step on plain, must register a phone number first
            // on forcemfa.
            Assert.Contains("Add phone number", SignIn(phone, "doctor", accept: true));
            // Viet Nam sets the dialling code, 84, which the Store holds once the number is
            // verified. "12" is refused as not valid.
            phone.Do("pick 1 Viet Nam", "type 1 12");
            Assert.Contains("Please enter a valid mobile number.", phone.Do("tap Next"));
            phone.Do("answer OK", "type 1 0912345678");
            // The leading 0 of 0912345678 is dropped: the screen shows 912345678 after the (empty)
            // code prefix text.
            Assert.Contains("sent to your mobile number.912345678", phone.Do("tap Next"));
            Assert.Contains(Sheet, Code(phone, "doctor"));
            Assert.Equal("84", phone.Store.User("Doctor", "doctor").TeleCode);
            // A fingerprint chosen and then cancelled goes on without one.
            Assert.Contains(Studies, phone.Do("answer Use Fingerprint", "answer Cancel"));
        }

        [Fact]
        public void ForcedMfaRegistersAnAuthenticatorAppWithItsQrCodeAndSecret()
        {
            using var phone = new TestPhone("doctor", serverPath: "forcemfa");
            phone.Start();
            Assert.Contains("Register an authenticator app", SignIn(phone, "doctor5", accept: true));
            var info = phone.Do("tap Next");
            Assert.Contains("(image stream)", info);
            // The secret is read from the Store's pending MFA entry for doctor5 and must match
            // what the page prints beside Copy.
            var secret = phone.Store.Mfa.Values.Single(m => m.User.Username == "doctor5").NewSecret;
            Assert.Contains(secret + " | [Copy]", info);
            Assert.Contains("» Clipboard: " + secret, phone.Do("tap Copy", "answer OK"));
            Assert.Contains("Enter the code from your authenticator app.", phone.Do("tap Next"));
            Assert.Contains(Sheet, Code(phone, "doctor5"));
            // After verification the pending secret becomes the user's TOTP secret.
            Assert.Equal(secret, phone.Store.User("Doctor", "doctor5").TotpSecret);
        }

        [Fact]
        public void PasswordChangeDueShowsTheServersRuleAndAGoodPasswordSignsIn()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignIn(phone, "doctor4");
            // doctor4's first sign-in is set up with fingerprint and then signed out; only the
            // second sign-in asks for a password change.
            phone.Do("answer Use Fingerprint", "answer Touch sensor", "tap Menu", "tap Sign out");
            Assert.Contains("Change password", SignIn(phone, "doctor4"));
            // Entry 1 is the current password, and entries 2 and 3 the new one. "short" breaks the
            // server's 8-character rule.
            Assert.Contains("must be at least 8 characters", phone.Do("type 1 Password1!", "type 2 short", "type 3 short", "tap Change password"));
            Assert.Contains("Password changed.", phone.Do("answer OK", "type 2 Password2!", "type 3 Password2!", "tap Change password"));
            Assert.Contains(Studies, phone.Do("answer OK"));
            Assert.Equal("Password2!", phone.Store.User("Doctor", "doctor4").Password);
            // The language change makes a new MainPage, which drops the modal pages shown before it.
            Assert.Contains(Studies, phone.Do("tap Menu", "tap Settings", "tap English (AU)", "tap Tiếng Việt", "tap Done", "answer Yes"));
        }

        [Fact]
        public void AgreementsMustBeAcceptedBeforeAndAfterSignIn()
        {
            using var phone = new TestPhone("doctor");
            phone.Start();
            // On the default server, signing in without ticking the toggle brings up an alert to
            // accept the licence.
            Assert.Contains("Accept license agreement?", SignIn(phone, "doctor5"));
            phone.Do("answer OK");
            Assert.Contains("Access to this server is limited to authorised clinical staff.", phone.Do("tap Read the terms of use"));
            // The "<" arrow on the terms page returns to the login page.
            Assert.Contains(Login, phone.Do("tap <"));
            SignIn(phone, "doctor5", accept: true);
            phone.Do("answer Use Fingerprint", "answer Touch sensor", "tap Menu", "tap Sign out");
            // After signing out, the next sign-in shows the server's agreement page. Decline goes
            // back to login and leaves AgreementAccepted false.
            Assert.Contains("registered practitioner", SignIn(phone, "doctor5", accept: true));
            Assert.Contains(Login, phone.Do("tap Decline"));
            Assert.False(phone.Store.User("Doctor", "doctor5").AgreementAccepted);
            SignIn(phone, "doctor5", accept: true);
            Assert.Contains(Studies, phone.Do("tap Accept"));
            Assert.True(phone.Store.User("Doctor", "doctor5").AgreementAccepted);
        }

        [Fact]
        public void AdfsSignInOnTheServersPageReachesMainPageWithSearchAndAStudysImages()
        {
            // With AdfsLogin the app signs in through the server's web page, so Start reaches
            // Studies with no typed credentials. WaitFor gives that time to finish.
            using var phone = new TestPhone("doctor", settings: new { AdfsLogin = true });
            // A '+' in what the server sends back, here the user name, stays a '+'.
            phone.Store.Seed.Users.First(u => u.Adfs).Username = "doctor+sso";
            phone.Start();
            Assert.Contains("ic_btn_search", phone.WaitFor(Studies));
            Assert.Contains("ADFS sign-in for doctor+sso", phone.Store.Logs);
            var menu = phone.Do("tap Menu");
            Assert.Contains("| doctor+sso", menu);
            // A session from ADFS gives a menu with no Settings entry.
            Assert.DoesNotContain("[Settings]", menu);
            // back closes the menu; the seeded CT study opens at image 1 of 5.
            Assert.Contains("Im: 1/5", phone.Do("back", "tap CT Chest with contrast", "tap ic_btn_view"));
        }

        [Fact]
        public void SignOutEndsTheSessionAndGoesBackToTheLoginScreen()
        {
            using var phone = new TestPhone("doctor", serverPath: "plain");
            phone.Start();
            SignIn(phone, "doctor");
            phone.Do("answer Use Fingerprint", "answer Touch sensor", "tap Menu");
            Assert.Contains(Login, phone.Do("tap Sign out"));
            // Sign-out revokes every token in the Store, and the fingerprint prompt no longer
            // appears on restart.
            Assert.All(phone.Store.Tokens.Values, t => Assert.True(t.Revoked));
            Assert.DoesNotContain("== fingerprint:", phone.Restart());
        }
    }
}
