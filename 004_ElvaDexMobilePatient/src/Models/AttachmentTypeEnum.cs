namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The server sends the type by name. Numbering starts at one, so zero matches no member.
    /// </summary>
    public enum AttachmentTypeEnum
    {
        Report = 1,
        Other = 2
    }
}
