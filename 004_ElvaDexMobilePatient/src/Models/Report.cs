/*
 * Extends ReportModel with an id, a report GUID, a site, insert, update and release times, and a
 * lock flag with its reason.
 */
using Newtonsoft.Json;
using System;
using ElvaDex.Mobile.Patient.Cores;

namespace ElvaDex.Mobile.Patient.Models
{
    public class Report : ReportModel
    {
        public int Id { get; set; }
        public Guid ReportGuid { get; set; }
        public Site Site { get; set; }
        public DateTimeOffset InsertedAt { get; set; }
        public DateTimeOffset LastUpdatedAt { get; set; }
        public DateTimeOffset ReleaseAt { get; set; }
        public bool Locked { get; set; }
        public string LockedReason { get; set; }
    }
}
