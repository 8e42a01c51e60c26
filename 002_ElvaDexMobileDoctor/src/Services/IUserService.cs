/*
 * Contract to fetch user features, change a password with the new one entered twice, and record
 * acceptance of the agreement.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IUserService
    {
        Task<UserFeatures> GetFeatures();

        Task<PasswordResetReponse> ChangePassword(string password, string newPassword, string reNewPassword);
        
        Task UpdateAgreementAcceptanceAsync();
    }
}
