namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// The server sends the status by name; numbers as in the Doctor app are read too.
    /// </summary>
    public enum StudyStatusEnum
    {
        Online = 100,
        Offline = 101,
        Pending = 102
    }
}
