/*
 * Downloads a list of image entries over HTTP, decodes each into a SkiaSharp image and records the
 * outcome on the entry itself, telling ImagePage as images arrive. Start fetches the whole batch
 * in parallel on the calling thread, and Download fetches a single entry asynchronously. Both
 * paths read the same cancellation token, which Cancel trips. Each entry goes from Queued (set in
 * the constructor) to Downloaded or Failed, and a cancelled request leaves its state as it was.
 * Whether requests carry session credentials depends on the share code given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Pages;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Cores
{
    public class ImageDownloader
    {
        private static readonly object _syncLock = new object();

        private readonly CancellationTokenSource _cancellationTokenSource;
        private ImagePage _imagePage;
        private List<ImageDownload> _imageDownloads;
        private string _shareCode;

        /// <summary>
        /// Resets every entry to Queued and keeps a reference to the caller's list, so state
        /// changes made here are visible to the page through the same objects.
        /// </summary>
        public ImageDownloader(List<ImageDownload> downloads, ImagePage page, string shareCode)
        {
            foreach (var download in downloads)
            {
                download.State = ImageDownloadState.Queued;
            }
            _imageDownloads = downloads;
            _cancellationTokenSource = new CancellationTokenSource();
            _imagePage = page;
            _shareCode = shareCode;
        }

        public void Start()
        {
            var _httpClient = CreateHttpClient();
            // Parallel.For blocks the caller until every item has finished.
            // RaltaBex.MaxDownloadThreads caps how many run at once, and all iterations share
            // one client.
            Parallel.For(0, _imageDownloads.Count,
                        new ParallelOptions { MaxDegreeOfParallelism = RaltaBex.MaxDownloadThreads },
                        i =>
                        {
                            var imageDownload = _imageDownloads[i];
                            try
                            {
                                // Skipping entries already Downloaded lets a later Start fetch
                                // only the remaining ones. The cancellation check runs before each
                                // item, so after Cancel the unstarted items are passed over
                                // quickly.
                                if (!_cancellationTokenSource.IsCancellationRequested && imageDownload.State != ImageDownloadState.Downloaded)
                                {
                                    ImageDisplay(imageDownload, i, _httpClient);
                                }
                            }
                            catch (TaskCanceledException)
                            {
                            }
                            catch (Exception)
                            {
                                // Any other error, including a network failure or a failure inside
                                // the page callbacks, marks just this entry Failed and lets the
                                // loop carry on with the rest.
                                imageDownload.State = ImageDownloadState.Failed;
                            }
                        });
        }

        public void ImageDisplay(ImageDownload imageDownload, int index, HttpClient client)
        {
            // Decode returns null for bytes it cannot read, and that entry becomes Failed.
            // GetResult throws a cancellation as it is, for Start to keep the item's state.
            var bitmap = SKBitmap.Decode(new MemoryStream(RaltaBex.DownloadImageAsync(imageDownload.Url, _cancellationTokenSource.Token, client).GetAwaiter().GetResult()));

            if (bitmap != null)
            {
                imageDownload.SKImage = SKImage.FromBitmap(bitmap);
                imageDownload.State = ImageDownloadState.Downloaded;
                _imagePage.UpdateDownloadedImageNumber();
            }
            else
            {
                imageDownload.State = ImageDownloadState.Failed;
            }

            if (_imagePage != null)
            {
                // Only the first entry in the list is handed to DisplayAwaitingImage on this path,
                // and it is called directly from the parallel worker thread.
                if (index == 0)
                {
                    _imagePage.DisplayAwaitingImage(imageDownload);
                }
            }
        }

        /// <summary>
        /// Fetches one entry with its own new client. Because this is async void, every error has
        /// to be caught inside, since the caller cannot observe it.
        /// </summary>
        public async void Download(ImageDownload imageDownload)
        {
            try
            {
                var _httpClient = CreateHttpClient();
                var bitmap = SKBitmap.Decode(new MemoryStream(await RaltaBex.DownloadImageAsync(imageDownload.Url, _cancellationTokenSource.Token, _httpClient)));

                if (bitmap != null)
                {
                    imageDownload.SKImage = SKImage.FromBitmap(bitmap);
                    imageDownload.State = ImageDownloadState.Downloaded;
                    _imagePage.UpdateDownloadedImageNumber();
                }
                else
                {
                    imageDownload.State = ImageDownloadState.Failed;
                }

                if (_imagePage != null)
                {
                    // The page is told about this entry whether it decoded or failed, and the call
                    // is marshalled to the UI thread.
                    Device.BeginInvokeOnMainThread(() => _imagePage.DisplayAwaitingImage(imageDownload));
                }
            }
            catch (TaskCanceledException)
            {
                //ignore
            }
            catch (Exception)
            {
                imageDownload.State = ImageDownloadState.Failed;
            }
        }

        /// <summary>
        /// A cancelled token source stays cancelled, so once this runs the same instance skips
        /// every item in later Start calls and cancels every later Download request.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        private HttpClient CreateHttpClient()
        {
            HttpClient httpClient;
            if (RaltaBex.OverrideCertificate && Device.RuntimePlatform == "Android") //Local Dev
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                // The callback accepts a server certificate only when the platform reports no SSL
                // policy errors.
                clientHandler.ServerCertificateCustomValidationCallback += (sender, cert, chaun, ssPolicyError) =>
                {
                    return ssPolicyError == SslPolicyErrors.None;
                };

                // Pass the handler to httpclient(from you are calling api)
                httpClient = new HttpClient(clientHandler);
            }
            else
            {
                httpClient = new HttpClient();
            }

            if (RaltaBex.OverrideCertificate && Device.RuntimePlatform == "Android") //Local Dev
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.ServerCertificateCustomValidationCallback += (sender, cert, chaun, ssPolicyError) =>
                {
                    return ssPolicyError == SslPolicyErrors.None;
                };

                // Pass the handler to httpclient(from you are calling api)
                httpClient = new HttpClient(clientHandler);
            }
            else
            {
                httpClient = new HttpClient();
            }

            if (RaltaBex.OverrideCertificate && Device.RuntimePlatform == "Android") //Local Dev
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.ServerCertificateCustomValidationCallback += (sender, cert, chaun, ssPolicyError) =>
                {
                    return ssPolicyError == SslPolicyErrors.None;
                };

                // Pass the handler to httpclient(from you are calling api)
                httpClient = new HttpClient(clientHandler);
            }
            else
            {
                httpClient = new HttpClient();
            }


            // Headers are cleared first so only the ones set below are sent. Setting
            // ConnectionClose to false asks for persistent connections, which the shared client in
            // Start can reuse.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.ConnectionClose = false;

            // Without a share code the request is authorised by the signed-in session. For
            // example, a TokenType of "Bearer" and a SessionID of "abc" give the header "Bearer
            // abc". With a share code, neither this header nor the user agent is added.
            if (string.IsNullOrWhiteSpace(_shareCode))
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", $"{RaltaBex.SessionManager.TokenType} {RaltaBex.SessionManager.SessionID}");
                var _systemService = DependencyService.Get<ISystemService>(DependencyFetchTarget.GlobalInstance);
                httpClient.DefaultRequestHeaders.Add("user-agent", _systemService.UserAgent());
            }

            return httpClient;
        }
    }
    
}
