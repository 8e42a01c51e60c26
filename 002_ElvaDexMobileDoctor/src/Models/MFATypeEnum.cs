/*
 * Multi-factor methods; SMS is the zero member and is also VerifyMfa's default type.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum MFATypeEnum
    {
        SMS,
        TOTP
    }
}
