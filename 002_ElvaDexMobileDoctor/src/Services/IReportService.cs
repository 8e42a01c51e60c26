/*
 * Contract that fetches a report as a string or as a PDF string, and lists the report's
 * attachments; each call takes a report GUID and a share code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IReportService
    {
        Task<string> GetReport(Guid reportGuid, string shareCode);

        Task<string> GetReportPDF(Guid reportGuid, string shareCode);

        Task<List<Attachment>> GetAttachments(Guid reportGuid, string shareCode);
    }
}
