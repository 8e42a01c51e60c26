/*
 * Fetches a study's attachment list by study id, or one attachment by study and attachment id as a
 * string. Each request carries a share code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IAttachmentService
    {
        Task<List<Attachment>> GetAttachments(Guid id, string shareCode);
        Task<string> GetAttachment(Guid studyGuid, int id, string shareCode);
    }
}
