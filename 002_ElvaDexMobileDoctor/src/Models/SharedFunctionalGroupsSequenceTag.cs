/*
 * Holds anatomic region coding, frame laterality and patient-geometry attributes as raw strings,
 * with no parsing or validation here.
 */
namespace ElvaDex.Mobile.Doctor.Models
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
