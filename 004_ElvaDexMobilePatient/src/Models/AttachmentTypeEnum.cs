using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The server sends the type by name. Numbering starts at one, so zero matches no member.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AttachmentTypeEnum
    {
        Report = 1,
        Other = 2
    }
}
