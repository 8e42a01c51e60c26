/*
 * Plain data for a report: its text, identifiers, work site, attachments, release state, failure
 * count and description, and insert and update times. These times are DateTime, while Report's own
 * timestamps are DateTimeOffset, so the two sets of times carry offsets differently.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace ElvaDex.Mobile.Patient.Models
{
    public class ReportModel
    {
        public int ClusterKey { get; set; }
        public Guid GUID { get; set; }
        public string Report { get; set; }
        public string AccessionNumber { get; set; }
        public string PatientId { get; set; }
        public string WorkSiteName { get; set; }
        public List<Attachment> Attachments { get; set; }
        public ReportReleaseEnum ReportReleaseEnum { get; set; }
        public int FailureCount { get; set; }
        public string FailureDescription { get; set; }
        public DateTime UpdateDateTime { get; set; }
        public DateTime InsertDateTime { get; set; }
    }
}
