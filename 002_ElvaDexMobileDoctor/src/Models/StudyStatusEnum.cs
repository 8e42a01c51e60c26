/*
 * Study availability statuses with explicit values from 100 to 102, so zero matches no member.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum StudyStatusEnum
    {
        Online = 100,
        Offline = 101,
        Pending = 102
    }
}
