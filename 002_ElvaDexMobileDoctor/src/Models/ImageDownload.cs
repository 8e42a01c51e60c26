/*
 * Tracks one image download: its Sop, source URL, the SkiaSharp image once it exists, and its
 * progress state.
 */
using SkiaSharp;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class ImageDownload
    {
        public  ImageDownload(Sop sop, string url)
        {
            this.Sop = sop;
            this.Url = url;
        }
        public Sop Sop { get; set; }
        public string Url { get; set; }
        public SKImage SKImage { get; set; }
        public ImageDownloadState State { get; set; }
    }
}
