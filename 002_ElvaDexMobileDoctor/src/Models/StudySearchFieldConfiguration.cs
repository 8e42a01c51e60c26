/*
 * One boolean switch per study search field plus a minimum character count, with names mostly
 * matching the criteria in StudySearchBindingModel.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class StudySearchFieldConfiguration
    {
        public int FieldMinimumCharacterEntry { get; set; }

        public bool PatientName { get; set; }

        public bool PatientId { get; set; }

        public bool AccessionNumber { get; set; }

        public bool StudyDateFrom { get; set; }

        public bool StudyDateTo { get; set; }

        public bool Modality { get; set; }

        public bool StudyDescription { get; set; }

        public bool ReferringPhysician { get; set; }

    }
}
