/*
 * Wraps an MfaCreateResponse together with a flag, a user id and a resource name; JsonProperty
 * fixes each JSON key, including the capitalised "Details".
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Patient.Models
{
    public class MfaResponse
    {
        [JsonProperty("Details")]
        public MfaCreateResponse Details { get; set; }

        [JsonProperty("mfa")]
        public bool Mfa { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("resourceName")]
        public string ResourceName { get; set; }

    }
}
