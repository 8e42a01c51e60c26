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
        public SKBitmap Native { get; private set; }
        public int Width => Native.Width;
        public int Height => Native.Height;
        public bool IsRecycled => Native == null;

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var data = Native.Encode(format.Format, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(width, height));
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
            => new Bitmap(src.Native.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));
        public void Recycle() { Native?.Dispose(); Native = null; }
        protected override void Dispose(bool disposing) => Recycle();

        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SKEncodedImageFormat Format;
            private CompressFormat(SKEncodedImageFormat format) { Format = format; }
            public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
            public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
            public static readonly CompressFormat Webp = new CompressFormat(SKEncodedImageFormat.Webp);
        }

        public sealed class Config : Java.Lang.Object { public static readonly Config Argb8888 = new Config(); }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeStream(Stream stream) { var b = SKBitmap.Decode(stream); return b == null ? null : new Bitmap(b); }
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeStream(new MemoryStream(data, offset, length));
        public static Bitmap DecodeFile(string pathName) { if (!File.Exists(pathName)) return null; using (var s = File.OpenRead(pathName)) return DecodeStream(s); }
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface(SKTypeface native) { Native = native; }
        public SKTypeface Native { get; }
        public static Typeface Default { get; } = new Typeface(SKTypeface.Default);

        /// <summary>Loads a font from the app's assets; fails as Android does when the asset is missing.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            try { using (var s = mgr.Open(path)) return new Typeface(SKTypeface.FromStream(s) ?? throw new IOException(path)); }
            catch (IOException) { throw new Java.Lang.RuntimeException("Font asset not found " + path); }
        }

        public static Typeface CreateFromFile(string path) => new Typeface(SKTypeface.FromFile(path) ?? throw new Java.Lang.RuntimeException("Font not found " + path));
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
        public void SetTypeface(Android.Graphics.Typeface typeface, Android.Graphics.TypefaceStyle style) => Typeface = typeface;
    }

    public class Button : TextView { public Button(Android.Content.Context context) : base(context) { } }
}

namespace Android.Graphics
{
    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }
}
