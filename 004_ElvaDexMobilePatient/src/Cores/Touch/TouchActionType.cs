/*
 * The kinds of touch step that TouchActionEventArgs reports, from Entered to Cancelled.
 */
namespace ElvaDex.Mobile.Patient.Cores.Touch
{
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved, 
        Released, 
        Exited,
        Cancelled  
    }
}
