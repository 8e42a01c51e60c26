using System;

namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// Flags the server sends by name, e.g. "DateOfBirth, Surname". Standard asks for nothing
    /// more than the code; NameAndDOB codes are checked by the server alone.
    /// </summary>
    [Flags]
    public enum QuickShareValidationTypeEnum
    {
        Standard = 0,
        DateOfBirth = 1,
        Surname = 2,
        PatientId = 4,
        NameAndDOB = 8
    }
}
