/*
 * JSON binding model that groups an MFA flag with nested MfaResponse and AccessTokenResponse
 * objects under the mfa, mfaResponse and accessTokenResponse names.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Patient.Models.BindingModels
{
    public class AuthenticationResponse
    {
        [JsonProperty("mfa")]
        public bool Mfa { get; set; }
        [JsonProperty("mfaResponse")]
        public MfaResponse MfaResponse { get; set; }
        [JsonProperty("accessTokenResponse")]
        public AccessTokenResponse AccessTokenResponse { get; set; }
    }
}
