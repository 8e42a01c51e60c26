/*
 * Says whether the server requires multi-factor sign-in and, if it does, gives the challenge
 * Details.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class MfaResponse
    {
        [JsonProperty("Details")]
        public MfaCreateResponse Details { get; set; }
        [JsonProperty("mfa")]
        public bool Mfa { get; set; }
    }
}
