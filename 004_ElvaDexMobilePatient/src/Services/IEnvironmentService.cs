/*
 * Supplies environment values through a single synchronous getter.
 */
using ElvaDex.Mobile.Patient.Models;

namespace ElvaDex.Mobile.Patient.Services
{
    public interface IEnvironmentService
    {
        EnvironmentValues Get();
    }
}
