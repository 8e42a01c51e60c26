/*
 * Contract to fetch a server description for a URL and to fetch the agreement as a string.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Services
{
    public interface IEnvironmentsService
    {
        Task<ElvaDexServer> Get(string url);
        Task<string> GetAgreement();
    }
}
