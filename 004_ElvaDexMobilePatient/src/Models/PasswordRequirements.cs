/*
 * Holds password rules as data: a minimum length, whether a digit, a special character and an
 * uppercase letter are required, and a history length.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class PasswordRequirements
    {
        public int MinimumPasswordLength { get; set; }

        public bool RequireAtLeastOneDigit { get; set; }

        public bool RequireAtLeastOneSpecialCharacter { get; set; }

        public bool RequireAtLeastOneUppercaseLetter { get; set; }

        public int PasswordHistoryLength { get; set; }
    }
}
