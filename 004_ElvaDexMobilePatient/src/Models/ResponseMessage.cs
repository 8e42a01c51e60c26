/*
 * Holds a single message string.
 */
using ElvaDex.Mobile.Patient.Cores;

namespace ElvaDex.Mobile.Patient.Models
{

   public class ResponseMessage
    {
        public string Message { get; set; }
    }
}
