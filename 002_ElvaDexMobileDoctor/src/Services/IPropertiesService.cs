/*
 * Contract to fetch the study search field configuration asynchronously.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IPropertiesService
    {
        Task<StudySearchFieldConfiguration> GetStudySearchFieldConfiguration();
    }
}
