/*
 * Contract for study data: paged search, pulling a study, fetching one study by GUID or share
 * code, listing its series and a series' images, and sharing a study. Series lookup is keyed by
 * study GUID, while image lookup is keyed by the study and series instance UIDs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IStudiesService
    {
        Task<StudyPaging> GetStudies(StudySearchBindingModel model);
        Task<bool> PullStudy(Guid studyGuid);
        Task<Study> Get(Guid studyGuid);
        Task<List<Series>> GetSeriesList(Guid studyGuid, string shareCode);
        Task<List<Sop>> GetImagesList(string studyInstanceUid, string seriesInstanceUid, string shareCode);
        Task<Study> GetFromShareCode(string shareCode);
        /// <summary>
        /// expirationDate is nullable, so callers may pass null; includeReport controls whether the
        /// report is part of the share.
        /// </summary>
        Task<ShareStudyExternalLink> ShareStudy(Guid studyGuid, DateTime? expirationDate, bool includeReport);
    }
}
