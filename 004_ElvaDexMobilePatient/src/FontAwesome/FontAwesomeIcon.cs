/*
 * A Label that renders its text in the FontAwesome typeface, so a single glyph string such as
 * those in Icon shows as an icon; a null argument leaves the label with no text.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.FontAwesome
{
    public class FontAwesomeIcon : Label
    {
        public const string Typeface = "FontAwesome";

        public FontAwesomeIcon(string fontAwesomeIcon = null)
        {
            FontFamily = Typeface;
            Text = fontAwesomeIcon;
        }

        public static class Icon
        {
            public static readonly string Gear = "\uf013";
            public static readonly string Globe = "\uf0ac";
        }
    }
}
