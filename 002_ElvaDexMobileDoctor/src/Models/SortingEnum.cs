/*
 * Fields a study list can be sorted by; Modality is the zero default.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum SortingEnum
    {
        Modality,
        PatientName,
        StudyDateTime
    }
}
