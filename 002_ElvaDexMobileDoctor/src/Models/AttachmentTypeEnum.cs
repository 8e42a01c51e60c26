/*
 * Attachment kinds with explicit values starting at one, so the default value of zero matches no
 * member.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum AttachmentTypeEnum
    {
        Report = 1,
        Other = 2
    }
}
