/*
 * Shows an alert with any number of buttons and returns a string result asynchronously.
 */
using System.Threading.Tasks;

namespace ElvaDex.Mobile.Patient.Interfaces
{
    public interface IAlert
    {
        Task<string> Display(string title, string message, params string[] buttons);
    }
}
