/*
 * Contract to log an access record, reporting the outcome as a boolean.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models.BindingModels;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface ILogsService
    {
        Task<bool> LogAccess(LogsBindingModel model);
    }
}
