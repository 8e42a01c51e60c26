using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
#if PATIENT
using ElvaDex.Mobile.Patient.Cores;

namespace ElvaDex.Mobile.Patient.Droid
#else
using ElvaDex.Mobile.Doctor.Cores;

namespace ElvaDex.Mobile.Doctor.Droid
#endif
{
    /// <summary>
    /// The Android-only member the services call on RaltaBex, which the shared library cannot hold.
    /// </summary>
    public static class RaltaBexExtensions
    {
        extension(RaltaBex)
        {
            /// <summary>
            /// The platform handler that loads the image source as a bitmap; null for a source of
            /// another kind.
            /// </summary>
            public static IImageSourceHandler GetHandler(ImageSource source)
            {
                if (source is UriImageSource) return new ImageLoaderSourceHandler();
                if (source is FileImageSource) return new FileImageSourceHandler();
                if (source is StreamImageSource) return new StreamImagesourceHandler();
                return null;
            }
        }
    }
}
