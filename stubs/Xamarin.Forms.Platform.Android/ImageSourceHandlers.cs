// Stand-in for Xamarin.Forms.Platform.Android's image source handlers: each loads its kind of
// ImageSource (file, stream, uri) into an Android.Graphics.Bitmap (decoded by SkiaSharp).
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace Xamarin.Forms.Platform.Android
{
    public interface IImageSourceHandler : IRegisterable
    {
        Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken));
    }

    /// <summary>A file on this machine, else one in the app's assets (its drawables).</summary>
    public sealed class FileImageSourceHandler : IImageSourceHandler
    {
        public Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            var file = (imagesource as FileImageSource)?.File;
            if (string.IsNullOrEmpty(file)) return Task.FromResult<Bitmap>(null);
            var asset = System.IO.Path.Combine(global::Android.Content.Res.AssetManager.Root, file);
            // This looks in assets, not in drawable resources by name as Forms does.
            return Task.FromResult(BitmapFactory.DecodeFile(File.Exists(file) ? file : asset));
        }
    }

    public sealed class StreamImagesourceHandler : IImageSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            if (!(imagesource is IStreamImageSource source)) return null;
            using (var stream = await source.GetStreamAsync(cancelationToken).ConfigureAwait(false))
                return stream == null ? null : BitmapFactory.DecodeStream(stream);
        }
    }

    public sealed class ImageLoaderSourceHandler : IImageSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            if (!(imagesource is UriImageSource source) || source.Uri == null) return null;
            using (var stream = await source.GetStreamAsync(cancelationToken).ConfigureAwait(false))
                return stream == null ? null : BitmapFactory.DecodeStream(stream);
        }
    }
}
