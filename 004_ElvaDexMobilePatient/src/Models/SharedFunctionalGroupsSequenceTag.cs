/*
 * Holds anatomic region code fields, frame laterality, pixel spacing, and patient orientation and
 * position as raw strings, without parsing multi-valued entries.
 * PerFrameFunctionalGroupsSequenceTag inherits all of these members.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class SharedFunctionalGroupsSequenceTag
    {

        public string AnatomicRegionCodeValue { get; set; }

        public string AnatomicRegionCodingSchemeDesignator { get; set; }

        public string AnatomicRegionCodeMeaning { get; set; }

        public string FrameLaterality { get; set; }

        public string PixelSpacing { get; set; }

        public string ImageOrientationPatient { get; set; }

        public string ImagePositionPatient { get; set; }
    }
}
