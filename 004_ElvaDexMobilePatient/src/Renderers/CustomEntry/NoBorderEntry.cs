/*
 * An Entry subclass that adds no members or behaviour of its own.
 */
namespace ElvaDex.Mobile.Patient.Renderers.CustomEntry
{
    using Xamarin.Forms;

    public class NoBorderEntry : Entry
    {
        public NoBorderEntry()
        {
        }
    }
}
