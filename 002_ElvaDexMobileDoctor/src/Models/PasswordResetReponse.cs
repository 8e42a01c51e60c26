/*
 * Result of a password change: whether it succeeded, whether a change is forced, and a requirement
 * message.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class PasswordResetReponse
    {
        public bool ChangePasswordOnNextLogin { get; set; }
        public bool ChangePasswordResult { get; set; }
        public PasswordRequirement PasswordRequirement { get; set; }
    }
}
