/*
 * Plain account model for a user, with FullName as its only behaviour.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class User
    {
        public int Id { get; set; }

        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public System.DateTime DateOfBirth { get; set; }

        public string MobileNumber { get; set; }

        public string MobileNumberTelephoneCode { get; set; }

        public System.DateTimeOffset RegisteredAt { get; set; }

        public bool Activated { get; set; }

        public System.DateTimeOffset? ActivatedAt { get; set; }

        public bool ChangePasswordOnNextLogin { get; set; }

        public string TimeZoneId { get; set; }

        public System.DateTimeOffset? LastLoggedIn { get; set; }

        public bool Enabled { get; set; }

        public bool IsLockedOut { get; set; }

        public System.DateTimeOffset? LockedUntilDate { get; set; }

        public bool MigrationIssues { get; set; }

        /// <summary>
        /// Joins the two names with one space. C# treats a null operand as empty, so a missing
        /// FirstName gives a leading space and both missing give a single space.
        /// </summary>
        public string FullName()
        {
            return FirstName + " " + LastName;
        }
    }
}
