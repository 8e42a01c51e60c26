namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The server sends and reads the type by name.
    /// </summary>
    public enum MFATypeEnum
    {
        /// <summary>
        /// SMS is zero, so a response without a type reads as SMS.
        /// </summary>
        SMS,
        TOTP
    }
}
