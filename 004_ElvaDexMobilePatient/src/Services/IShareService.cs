/*
 * Sends share-code requests for pre-verify, verify and create, each taking a request model and
 * returning its matching response.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models.BindingModels;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IShareService
    {
        Task<ShareCodePreVerifyResponse> RequestPreVerify(ShareCodePreVerifyRequest request);
        Task<ShareCodeVerifyResponse> RequestVerify(ShareCodeVerifyRequest request);
        Task<CreateShareCodeResponse> Create(CreateShareCodeRequest request);
    }
}
