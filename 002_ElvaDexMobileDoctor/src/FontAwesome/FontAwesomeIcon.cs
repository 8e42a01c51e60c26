/*
 * A Xamarin.Forms Label set to the FontAwesome font family, so its Text shows as an icon glyph;
 * Icon holds ready-made glyph strings built from code points.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.FontAwesome
{
    public class FontAwesomeIcon : Label

    {
        public const  string Typeface = "FontAwesome";

        /// <summary>
        /// With the null default the label starts with no text.
        /// </summary>
        public FontAwesomeIcon(string fontAwesomeIcon = null)
        {
            FontFamily = Typeface;

            Text = fontAwesomeIcon;
        }

        public static class Icon
        {
            public static readonly string Gear = char.ConvertFromUtf32(0xF013);
            public static readonly string Globe = char.ConvertFromUtf32(0xF0AC);
        }

        
    }
}
