/*
 * Token-validation reply mapped from fixed camelCase keys: validity, an MFA flag and a code
 * challenge string.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class ValidateTokenResponse
    {
        [JsonProperty("validToken")]
        public bool ValidToken { get; set; }

        [JsonProperty("mfa")]
        public bool Mfa { get; set; }

        [JsonProperty("codeChallenge")] 
        public string CodeChallenge { get; set; }
    }
}
