/*
 * A Slider subclass that adds no members or behaviour of its own.
 */
namespace ElvaDex.Mobile.Patient.Renderers.CustomSlider
{
    using Xamarin.Forms;

    public class ImageSlider : Slider
    {
        public ImageSlider()
        {
        }
    }
}
