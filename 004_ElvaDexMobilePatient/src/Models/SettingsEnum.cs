namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// Members are keys for stored values; renaming one can orphan values already saved under it.
    /// </summary>
    public enum SettingsEnum
    {
        Pin,
        AccessToken,
        RefreshToken,
        Username,
        Password,
        TokenExpiry,
        TokenType,
        FingerprintHardwareDetected,
        HasLaunchedBefore,
        UseFingerprint,
        UsePin,
        Language,
        UserId
    }
}
