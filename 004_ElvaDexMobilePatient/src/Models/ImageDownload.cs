/*
 * Pairs a Sop with the URL its image is fetched from. The constructor sets only those two, so
 * SKImage stays null and State keeps its default.
 */
using SkiaSharp;

namespace ElvaDex.Mobile.Patient.Models
{
    public class ImageDownload
    {
        public ImageDownload(Sop sop, string url)
        {
            Sop = sop;
            Url = url;
        }

        public Sop Sop { get; set; }
        public string Url { get; set; }
        public SKImage SKImage { get; set; }
        public ImageDownloadState State { get; set; }        
    }
}
