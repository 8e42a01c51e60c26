/*
 * Fetches a study's report as a string and a report's attachment list, each scoped by a share
 * code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IReportService
    {
        Task<string> GetReport(Guid studyGuid, string shareCode);
        Task<List<Attachment>> GetAttachments(Guid reportGuid, string shareCode);
    }
}
