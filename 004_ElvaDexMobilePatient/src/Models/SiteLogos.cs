/*
 * Holds four logo strings for a site: small, medium, large and email.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class SiteLogos
    {
        public string Small { get; set; }

        public string Medium { get; set; }

        public string Large { get; set; }

        public string Email { get; set; }
    }
}
