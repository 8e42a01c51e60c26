/*
 * A RoutingEffect that binds to the platform effects registered under "XamarinDocs.TouchEffect".
 * OnTouchAction forwards each touch to the TouchAction subscribers with the element as sender, and
 * it does nothing when there are none.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Cores.Touch
{
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("XamarinDocs.TouchEffect")
        {
            // no-implementation-needed.
        }

        public bool Capture { set; get; }
        
        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
