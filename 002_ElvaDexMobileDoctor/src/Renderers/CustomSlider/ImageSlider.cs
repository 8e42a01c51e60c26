/*
 * Declares a Slider subtype that adds no members or behavior of its own.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomSlider
{
	public class ImageSlider : Slider
	{
	}
}
