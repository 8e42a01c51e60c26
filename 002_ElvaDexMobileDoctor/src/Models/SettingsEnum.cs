/*
 * Keys used with ISettingsService and ISecurityKeyService; values are implicit from zero, so
 * inserting or reordering members changes every later value.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum SettingsEnum
    {
        Pin,
        AccessToken,
        RefreshToken,
        Username,
        Password,
        TokenExpiry,
        RefreshTokenExpiry,
        TokenType,
        FingerprintHardwareDetected,
        HasLaunchedBefore,
        UseFingerprint,
        UsePin,
        Language,
        ElvaDexServerUrl,
        ElvaDexServers
    }
}
