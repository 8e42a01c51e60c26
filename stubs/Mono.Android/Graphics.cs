// Stand-in for Mono.Android's Android.Graphics (Bitmap, BitmapFactory, Typeface), drawn with SkiaSharp,
// and Android.Views.View / Android.Widget.TextView / Button, the native controls of the renderers.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(SKBitmap native) { Native = native; }
        /// <summary>The pixels, as SkiaSharp holds them.</summary>
        public SKBitmap Native { get; }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var data = Native.Encode(format.Format, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SKEncodedImageFormat Format;
            private CompressFormat(SKEncodedImageFormat format) { Format = format; }
            /// <summary>
            /// Only PNG is offered in this stub, unlike Android's Bitmap.CompressFormat, which also
            /// has JPEG and WEBP.
            /// </summary>
            public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeStream(Stream stream) { var b = SKBitmap.Decode(stream); return b == null ? null : new Bitmap(b); }
        public static Bitmap DecodeFile(string pathName) { if (!File.Exists(pathName)) return null; using (var s = File.OpenRead(pathName)) return DecodeStream(s); }
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface() { }

        /// <summary>Loads a font from the app's assets; fails as Android does when the asset is missing.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            // The decoded font is only checked and then disposed, so the returned Typeface holds
            // no font, unlike Android's, which draws text with it.
            try { using (var s = mgr.Open(path)) using (SKTypeface.FromStream(s) ?? throw new IOException(path)) return new Typeface(); }
            catch (IOException) { throw new Java.Lang.RuntimeException("Font asset not found " + path); }
        }
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Android.Content.Context context) { Context = context; }
        public Android.Content.Context Context { get; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Android.Content.Context context) : base(context) { }
        public string Text { get; set; }
        public Android.Graphics.Typeface Typeface { get; set; }
    }

    public class Button : TextView { public Button(Android.Content.Context context) : base(context) { } }
}
