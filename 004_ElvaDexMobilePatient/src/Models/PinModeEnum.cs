/*
 * The modes a PIN flow runs in: setting, verifying or authentication.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public enum PinModeEnum
    {
        Set,
        Verify,
        Authentication
    }
}
