/*
 * Android renderers that give Xamarin.Forms labels and buttons an icon font. The label renderer
 * loads FontAwesome.ttf from the app assets by itself. The button renderer passes its native
 * control to AwesomeUtil.CheckAndSetTypeFace instead.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

#pragma warning disable 612

namespace ElvaDex.Mobile.Doctor.Droid.Renderers
{
    public class AwesomeLabelRenderer : LabelRenderer
    {
        private Context _context;

        public AwesomeLabelRenderer(Context context) : base(context)
        {
            _context = context;
        }
      

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // Control stays null until a native view exists, so there is nothing to style yet.
            if (Control == null) return;

            // A null OldElement means the renderer is being attached for the first time, so the
            // asset font is loaded once and not on each element swap.
            if (e.OldElement == null)
            {
                Control.Typeface = Typeface.CreateFromAsset(_context.ApplicationContext.Assets, "FontAwesome.ttf");
            }
        }
    }

    public class AwesomeButtonRenderer : ButtonRenderer
    {
        private Context _context;

        public AwesomeButtonRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            // Unlike the label renderer, this hands over the control on every element change.
            if (Control == null) return;
            AwesomeUtil.CheckAndSetTypeFace(Control);
        }
    }
}
