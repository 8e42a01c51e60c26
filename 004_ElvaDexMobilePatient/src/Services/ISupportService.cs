/*
 * Opens a given URL in a browser asynchronously.
 */
using System.Threading.Tasks;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface ISupportService
    {
        Task OpenBrowserAsync(string url);
    }
}
