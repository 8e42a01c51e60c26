/*
 * Holds one attachment record tied to a study by StudyGuid and optionally to a report by
 * ReportGuid, and adds display strings for its insert time and file extension.
 */
using System;

namespace ElvaDex.Mobile.Patient.Models
{
    public class Attachment
    {
        public int Id { get; set; }
        public Guid StudyGuid { get; set; }
        public AttachmentTypeEnum AttachmentTypeEnum { get; set; }
        public string Filename { get; set; }
        public string FileExtension { get; set; }
        public DateTime? UpdateDateTime { get; set; }
        public DateTime InsertDateTime { get; set; }
        public Guid? ReportGuid { get; set; }

        public string FormattedInsertDateTime
        {
            // Uses a 12-hour clock with an AM/PM designator, so a time of 14:05:09 is shown as
            // 02:05:09 PM.
            get { return InsertDateTime.ToString("dd/MM/yyyy hh:mm:ss tt"); }
        }

        public string FormattedFileExtension
        {
            // Strips every dot and upper-cases, so ".pdf" gives "PDF"; a null FileExtension
            // throws.
            get { return FileExtension.Replace(".", string.Empty).ToUpper(); }
        }
    }
}
