/*
 * Wraps a single text message.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class ResponseMessage
    {
        public string Message { get; set; }
    }
}
