/*
 * Request and response bodies for checking share codes and study access, bound by property name
 * since none carries a JSON attribute. A code check returns a short code and a validation type.
 * The check with date of birth, patient ID and surname returns a long code. Dates travel as
 * strings whose format is not fixed here.
 */
namespace ElvaDex.Mobile.Patient.Models.BindingModels
{
    using System;



    public class ShareCodePreVerifyRequest
    {
        public string Code { get; set; }
    }

    public class ShareCodePreVerifyResponse
    {
        public string ShortCode { get; set; }
        public QuickShareValidationTypeEnum QuickShareValidationTypeEnum { get; set; }
    }

    public class ShareCodeVerifyRequest
    {
        public string Code { get; set; }
        public string DateOfBirth { get; set; }
        public string PatientId { get; set; }
        public string Surname { get; set; }
    }

    public class ShareCodeVerifyResponse
    {
        public string LongCode { get; set; }
    }

    public class StudyVerifyRequest
    {
        public Guid StudyGuid { get; set; }
        public string DateOfBirth { get; set; }
    }
}
