/*
 * Activity codes for sharing images and reports, each with a fixed explicit numeric value.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum IpActivityTypeEnum
    {
        ShareImage = 1023,
        ShareReport = 1024,
        ApiShareImage = 1099,
        ApiShareReport = 1100
    }
}
