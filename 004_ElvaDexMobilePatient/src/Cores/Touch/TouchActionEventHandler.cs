/*
 * The signature that TouchEffect's TouchAction event uses to pass touch data.
 */
namespace ElvaDex.Mobile.Patient.Cores.Touch
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
