/*
 * Plain data of a title, a message and a link.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class RestrictedAccess
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string Link { get; set; }
    }
}
