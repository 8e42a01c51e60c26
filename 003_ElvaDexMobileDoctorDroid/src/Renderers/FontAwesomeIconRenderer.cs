/*
 * Android label renderer that, when first attached to a Label, swaps the native text view's
 * typeface for FontAwesome.ttf taken from the application's assets.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

#pragma warning disable 612

namespace ElvaDex.Mobile.Doctor.Droid.Renderers
{
    public class FontAwesomeIconRenderer : LabelRenderer
    {
        private Context _context;
        public FontAwesomeIconRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            if (Control == null) return;

            // OldElement is null only on first attachment, so a reused renderer does not reload
            // the font.
            if (e.OldElement == null)
            {
                Control.Typeface = Typeface.CreateFromAsset(_context.ApplicationContext.Assets, "FontAwesome.ttf");
            }
        }
    }
}
