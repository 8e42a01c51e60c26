/*
 * Per-user feature switches for search, sharing and viewing. Every one is a boolean that reads
 * false until it is set.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public class UserFeatures
    {
        public bool StudySearch { get; set; }

        public bool StudyShare { get; set; }

        public bool ViewImages { get; set; }

        public bool ViewReports { get; set; }

        public bool ViewAttachments { get; set; }

        public bool ViewReportAttachments { get; set; }

        public bool ReportShare { get; set; }

        public bool ShareStudiesWithAnotherUser { get; set; }
    }
}
