/*
 * Pairs a country name with its telephone code string.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class Country
    {
        public string Name { get; set; }
        public string TelephoneCode { get; set; }
    }
}
