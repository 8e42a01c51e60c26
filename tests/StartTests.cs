/*
 * Checks that the doctor and patient apps each open on a sign-in screen, by starting each through
 * TestPhone and searching the returned screen text.
 */
using Xunit;

namespace ElvaDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void DoctorAppStartsOnItsLoginScreen()
        {
            // Disposing the phone fails the test if the app left any uncaught main-thread errors.
            using var phone = new TestPhone("doctor");
            var screen = phone.Start();
            Assert.Contains("Sign in to your account", screen);
            Assert.Contains("Entry[Username]", screen);
            Assert.Contains("[Sign in]", screen);
        }

        [Fact]
        public void PatientAppStartsOnItsLoginScreen()
        {
            using var phone = new TestPhone("patient");
            var screen = phone.Start();
            Assert.Contains("Entry[Username]", screen);
            Assert.Contains("[Sign in]", screen);
        }
    }
}
