/*
 * Study search criteria held as plain strings, plus two string lists, an unviewed flag and an
 * optional page number. Dates are carried as strings with no format enforced here. Page is
 * nullable, so it can be left unset rather than sent as zero.
 */
using System.Collections.Generic;

namespace ElvaDex.Mobile.Doctor.Models.BindingModels
{
    public class StudySearchBindingModel
    {
        public string PatientName { get; set; }

        public string PatientId { get; set; }
        
        public string GlobalPatientId { get; set; }

        public string AccessionNumber { get; set; }

        public string StudyDateFrom { get; set; }

        public string StudyDateTo { get; set; }

        public List<string> Modality { get; set; }

        public bool Unviewed { get; set; }

        public string StudyInstanceUid { get; set; }

        public List<string> ReferringPhysiciansId { get; set; }

        public string StudyDescription { get; set; }

        public string ReferringPhysician { get; set; }
        
        public int? Page { get; set; }

    }
}
