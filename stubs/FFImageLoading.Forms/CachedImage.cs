// Stand-in for the Xamarin.FFImageLoading and Xamarin.FFImageLoading.Forms packages (one assembly
// here): CachedImage, a view that loads its image source through a memory cache keyed by URL or
// path, and the cache's invalidation.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FFImageLoading.Cache;
using Xamarin.Forms;

namespace FFImageLoading.Cache
{
    public enum CacheType { Memory, Disk, All }
}

namespace FFImageLoading
{
    public class ImageService
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly ConcurrentDictionary<string, byte[]> memoryCache = new ConcurrentDictionary<string, byte[]>();

        public static ImageService Instance { get; } = new ImageService();

        /// <summary>The image at a URL or file path, from the cache or else fetched and cached.</summary>
        public async Task<byte[]> LoadAsync(string key)
        {
            if (memoryCache.TryGetValue(key, out var cached)) return cached;
            var bytes = Uri.TryCreate(key, UriKind.Absolute, out var uri) && !uri.IsFile
                ? await Http.GetByteArrayAsync(uri).ConfigureAwait(false)
                : File.ReadAllBytes(key);
            return memoryCache[key] = bytes;
        }

        public Task InvalidateCacheEntryAsync(string key, CacheType cacheType, bool removeSimilar = false)
        {
            if (key != null)
                foreach (var k in memoryCache.Keys.Where(k => k == key || (removeSimilar && k.StartsWith(key, StringComparison.Ordinal))))
                    memoryCache.TryRemove(k, out _);
            return Task.CompletedTask;
        }
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage),
            propertyChanged: (b, o, n) => ((CachedImage)b).Load());
        public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(CachedImage), Aspect.AspectFit);

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }

        /// <summary>The loaded image's bytes; null while loading or when the source cannot be read.</summary>
        public byte[] LoadedImage { get; private set; }

        public static Task InvalidateCache(string key, CacheType cacheType, bool removeSimilar = false)
            => ImageService.Instance.InvalidateCacheEntryAsync(key, cacheType, removeSimilar);

        private async void Load()
        {
            var source = Source;
            var key = source is UriImageSource uri ? uri.Uri?.ToString() : (source as FileImageSource)?.File;
            LoadedImage = null;
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                var bytes = await ImageService.Instance.LoadAsync(key).ConfigureAwait(false);
                if (Source == source) LoadedImage = bytes;
            }
            catch (Exception) { }
        }
    }
}
