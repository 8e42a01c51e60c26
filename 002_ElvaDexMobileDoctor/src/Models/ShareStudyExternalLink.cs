/*
 * Holds the share link string read from the JSON key "share_link".
 */
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class ShareStudyExternalLink
    {
        [JsonProperty("share_link")]
        public string ShareLink { get; set; }
    }
}
