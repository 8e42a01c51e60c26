/*
 * Downloads a list of images over HTTP, decodes each into a SkiaSharp image stored on its
 * ImageDownload, and tells the owning ImagePage as images arrive. Start works through the whole
 * list on a capped number of parallel workers, while Download fetches one item asynchronously.
 * Both paths read the same cancellation token source, so one call to Cancel stops both. Every
 * request goes through an HttpClient from CreateHttpClient, whose headers depend on whether a
 * share code was given. The constructor marks every item Queued; each worker then moves its item
 * to Downloaded or Failed, or leaves it Queued when cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Services;
using SkiaSharp;
using ElvaDex.Mobile.Patient.Pages;

namespace ElvaDex.Mobile.Patient.Cores
{
    public class ImageDownloader
    {
        /// <summary>
        /// Holds the caller's list itself rather than a copy, so state and image changes made here
        /// are seen by whoever keeps that list.
        /// </summary>
        private List<ImageDownload> _imageDownloads;
        /// <summary>
        /// Created once per downloader and never replaced, so after Cancel every later Start
        /// iteration and Download call sees a cancelled token.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private ImagePage _imagePage;
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Resets every item to Queued, even ones already Downloaded. As a result, the Downloaded
        /// check in Start only skips items completed after construction, for example by Download.
        /// </summary>
        public ImageDownloader(List<ImageDownload> downloads, ImagePage page, string shareCode)
        {
            foreach (var id in downloads)
            {
                id.State = ImageDownloadState.Queued;
            }

            _imageDownloads = downloads;
            _cancellationTokenSource = new CancellationTokenSource();
            _imagePage = page;
            _shareCode = shareCode;
        }

        /// <summary>
        /// Blocks the caller until every iteration ends, and shares one HttpClient across all of
        /// them. A TaskCanceledException leaves the item's state as it was; any other exception
        /// marks that item Failed without stopping the other items.
        /// </summary>
        public void Start()
        {
            var httpClient = CreateHttpClient();

            // MaxDownloadThreads caps how many items download at once: with a value of 4, a list
            // of 10 images runs at most 4 requests together.
            Parallel.For(0, _imageDownloads.Count, new ParallelOptions { MaxDegreeOfParallelism = RaltaBex.MaxDownloadThreads }, i =>
            {
                var download = _imageDownloads[i];

                try
                {
                    if (_cancellationTokenSource.IsCancellationRequested || download.State == ImageDownloadState.Downloaded)
                    {
                        return;
                    }

                    ImageDisplay(download, i, httpClient);
                }
                catch (TaskCanceledException ex)
                {
                }
                catch (Exception ex)
                {
                    download.State = ImageDownloadState.Failed;
                }
            });
        }

        public void ImageDisplay(ImageDownload imageDownload, int index, HttpClient httpClient)
        {
            {
                // Blocks until the bytes arrive, so each download holds its worker thread; a
                // cancellation is thrown as it is, for Start to keep the item's state.
                var imageBytes = RaltaBex.DownloadImageAsync(imageDownload.Url, _cancellationTokenSource.Token, httpClient).GetAwaiter().GetResult();
                var imgStream = new MemoryStream(imageBytes);
                // Decode returns null when the bytes are not an image format SkiaSharp can read,
                // which takes the Failed branch instead of throwing.
                var bitmap = SkiaSharp.SKBitmap.Decode(imgStream);
                if (bitmap != null)
                {
                    imageDownload.SKImage = SKImage.FromBitmap(bitmap);
                    imageDownload.State = ImageDownloadState.Downloaded;
                    _imagePage.UpdateDownloadedImageNumber();
                }
                else
                    imageDownload.State = ImageDownloadState.Failed;

                if (_imagePage != null)
                {
                    // Only the item at index 0 is handed to the page here, whether it decoded or
                    // failed.
                    if (index == 0)
                        _imagePage.DisplayAwaitingImage(imageDownload);
                }
            }
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await and cannot be awaited; all
        /// exceptions are caught inside. Unlike ImageDisplay, it builds its own HttpClient and
        /// posts DisplayAwaitingImage to the main thread for whatever item it was given.
        /// </summary>
        public async void Download(ImageDownload imageDownload)
        {            
            try
            {
                var httpClient = CreateHttpClient();

                var imageBytes = await RaltaBex.DownloadImageAsync(imageDownload.Url, _cancellationTokenSource.Token, httpClient);
                var imgStream = new MemoryStream(imageBytes);
                var bitmap = SkiaSharp.SKBitmap.Decode(imgStream);
                if (bitmap != null)
                {
                    imageDownload.SKImage = SKImage.FromBitmap(bitmap);
                    imageDownload.State = ImageDownloadState.Downloaded;
                    _imagePage.UpdateDownloadedImageNumber();
                }
                else
                    imageDownload.State = ImageDownloadState.Failed;

                if (_imagePage != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _imagePage.DisplayAwaitingImage(imageDownload);
                    });
                }
            }
            catch (TaskCanceledException ex)
            {
            }
            catch (Exception ex)
            {
                imageDownload.State = ImageDownloadState.Failed;
            }
        }

        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        private string _shareCode;
        /// <summary>
        /// Builds a new client on each call. On Android with OverrideCertificate set, a handler
        /// callback accepts a server certificate only when SslPolicyErrors is None. The
        /// Authorization (session ID), user-agent and ClientId headers are added only when the
        /// share code is null or whitespace, so share-code downloads send none of them.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            HttpClient httpClient;
            if (RaltaBex.OverrideCertificate && Device.RuntimePlatform == Device.Android)
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback += (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chaun, SslPolicyErrors ssPolicyError) =>
                {
                    return ssPolicyError == SslPolicyErrors.None;
                };
                httpClient = new HttpClient(handler);
            }
            else
            {
                httpClient = new HttpClient();
            }
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.ConnectionClose = false;

            if (string.IsNullOrWhiteSpace(_shareCode))
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", RaltaBex.SessionManager.SessionID);
                ISystemService systemService = DependencyService.Get<ISystemService>();
                httpClient.DefaultRequestHeaders.Add("user-agent", systemService.UserAgent());
                httpClient.DefaultRequestHeaders.Add("ClientId", systemService.ClientId());
            }

            return httpClient;
        }
    }
}
