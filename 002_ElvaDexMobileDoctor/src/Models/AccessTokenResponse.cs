/*
 * Maps a token response's snake_case JSON keys onto properties through Newtonsoft.Json attributes.
 * CodeChallenge keeps its own casing as the key.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class AccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
        [JsonProperty("accept_agreement")]
        public bool AcceptAgreement { get; set; }
        [JsonProperty("CodeChallenge")]
        public string CodeChallenge { get; set; }
    }
}
