/*
 * Asynchronously loads a named resource for a given culture name.
 */
using System.Threading.Tasks;
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IResourceService
    {
        Task<Resource> Get(string name, string culture);
    }
}
