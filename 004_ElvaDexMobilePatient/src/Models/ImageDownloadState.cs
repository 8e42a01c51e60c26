/*
 * The stages of an image download: new, queued, downloaded or failed.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public enum ImageDownloadState
    {
        New,
        Queued,
        Downloaded,
        Failed
    }
}
