using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The code reads no member of it; a value the server sends by name or number is kept as is.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReportReleaseEnum
    {
    }
}
