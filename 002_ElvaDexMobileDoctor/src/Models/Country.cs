/*
 * Pairs a country name with its telephone dialing code.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class Country
    {
        public string Name { get; set; }
        public string TelephoneCode { get; set; }
    }
}
