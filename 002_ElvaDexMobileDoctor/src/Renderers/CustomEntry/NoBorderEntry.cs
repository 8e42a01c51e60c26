/*
 * Declares an Entry subtype that adds no members or behavior of its own.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomEntry
{
	public class NoBorderEntry : Entry
	{
	}
}
