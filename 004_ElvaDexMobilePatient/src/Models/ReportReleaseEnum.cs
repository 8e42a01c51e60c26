namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The code reads no member of it; a value the server sends as a number is kept as is.
    /// </summary>
    public enum ReportReleaseEnum
    {
    }
}
