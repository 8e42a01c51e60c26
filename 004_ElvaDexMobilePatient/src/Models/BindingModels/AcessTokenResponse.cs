/*
 * JSON binding models for a token response. Properties with JsonProperty map to the snake_case or
 * camelCase names given. Message and AdditionalData have no attribute, so Newtonsoft.Json binds
 * them by their property names, with AdditionalData read as a nested object holding Code.
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Patient.Models.BindingModels
{
    public class AccessTokenActivationCodeResponse
    {
        public string Code { get; set; }
    }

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
        public string Message { get; set; }
        public AccessTokenActivationCodeResponse AdditionalData { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("userId")]
        public int UserId { get; set; }
        [JsonProperty("resourceName")]
        public string ResourceName { get; set; }
    }
}
