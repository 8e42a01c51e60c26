// Stand-in for the Plugin.Fingerprint package: the device's fingerprint prompt, shown on the device
// screen; the user touches the sensor, uses a finger that is not enrolled, or cancels.
using System.Threading.Tasks;
using DeviceScreen;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAvailability { Available, NoSensor, NoFingerprint, Unknown }

    public enum FingerprintAuthenticationResultStatus { Unknown, Succeeded, Failed, Canceled }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
        public FingerprintAuthenticationResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IFingerprint
    {
        Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new FingerprintImplementation();
    }

    /// <summary>The device's sensor: present and enrolled.</summary>
    public class FingerprintImplementation : IFingerprint
    {
        public const string TouchSensor = "Touch sensor", WrongFinger = "Wrong finger", Cancel = "Cancel";

        /// <summary>
        /// Always reports Available and ignores allowAlternativeAuthentication in this stub, unlike
        /// the plugin, which checks the device's sensor and enrolled fingers.
        /// </summary>
        public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false)
            => Task.FromResult(FingerprintAvailability.Available);

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig)
        {
            var answer = await Screen.Ask("fingerprint", authRequestConfig.Title, authRequestConfig.Reason,
                TouchSensor, WrongFinger, Cancel).ConfigureAwait(false);
            var status = answer == TouchSensor ? FingerprintAuthenticationResultStatus.Succeeded
                : answer == WrongFinger ? FingerprintAuthenticationResultStatus.Failed : FingerprintAuthenticationResultStatus.Canceled;
            return new FingerprintAuthenticationResult { Status = status, ErrorMessage = status == FingerprintAuthenticationResultStatus.Succeeded ? null : answer };
        }
    }
}
