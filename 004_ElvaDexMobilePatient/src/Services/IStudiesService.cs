/*
 * Loads a study by id or share code, all studies as a list of sites, a study's series and a
 * series' images. It also verifies or pulls a study, and both of those report a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IStudiesService
    {
        Task<Study> GetStudy(Guid id);
        Task<List<Site>> GetStudies();
        Task<List<Series>> GetSeriesList(Guid studyGuid, string shareCode);
        Task<List<Sop>> GetImagesList(string studyInstanceUid, string seriesInstanceUid, string shareCode);
        Task<Study> GetFromShareCode(string shareCode);
        Task<bool> VerifyStudy(Models.BindingModels.StudyVerifyRequest request);
        Task<bool> PullStudy(Guid id);
    }
}
