/*
 * Describes one file attached to a study, with two read-only display strings derived from the
 * stored insert time and file extension.
 */
using System;
namespace ElvaDex.Mobile.Doctor.Models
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
        public string FormattedInsertDateTime { get => this.InsertDateTime.ToString("dd/MM/yyyy hh:mm:ss tt"); }
        /// <summary>
        /// Removes every dot and upper-cases the rest, so ".pdf" gives "PDF". A null FileExtension
        /// throws here.
        /// </summary>
        public string FormattedFileExtension { get => this.FileExtension.Replace(".", string.Empty).ToUpper(); }
    }
}
