using Android.Graphics;
using Android.Widget;

namespace ElvaDex.Mobile.Doctor.Droid.Renderers
{
    public static class AwesomeUtil
    {
        /// <summary>
        /// Gives the view the FontAwesome typeface when its text holds a FontAwesome codepoint
        /// (U+F000 and up, in the private use area); other text keeps its typeface.
        /// </summary>
        public static void CheckAndSetTypeFace(TextView view)
        {
            if (string.IsNullOrEmpty(view.Text)) return;

            foreach (var c in view.Text)
            {
                if (c >= '\uF000' && c <= '\uF8FF')
                {
                    view.Typeface = Typeface.CreateFromAsset(view.Context.Assets, "FontAwesome.ttf");
                    return;
                }
            }
        }
    }
}
