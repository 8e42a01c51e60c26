/*
 * A bold, dark-text button with a transparent background that fills its width. These values are
 * set in the constructor, so XAML attributes applied afterwards override them.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Renderers.CustomButtons
{
	public class NoBorderButton : Button
	{
		public NoBorderButton()
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			BackgroundColor = Color.Transparent;
			FontAttributes = FontAttributes.Bold;
			TextColor = Color.FromHex("#0f0f0f");
		}
	}
}
