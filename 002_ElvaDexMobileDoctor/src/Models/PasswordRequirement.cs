/*
 * Carries one password requirement message.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class PasswordRequirement
    {
        public string Message { get; set; }
    }
}
