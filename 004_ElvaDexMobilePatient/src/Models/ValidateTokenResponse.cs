/*
 * JSON binding model for a token check, mapping camelCase names to a validity flag, an MFA flag,
 * the phone details and a code challenge.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Patient.Models
{
    public class ValidateTokenResponse
    {
        [JsonProperty("validToken")]
        public bool ValidToken { get; set; }
        [JsonProperty("mfa")]
        public bool Mfa { get; set; }
        [JsonProperty("telephoneCode")]
        public string TelephoneCode { get; set; }
        [JsonProperty("mobileNumber")]
        public string MobileNumber { get; set; }
        [JsonProperty("codeChallenge")]
        public string CodeChallenge { get; set; }
    }
}
