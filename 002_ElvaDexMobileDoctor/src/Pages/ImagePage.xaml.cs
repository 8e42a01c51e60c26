/*
 * Shows a study's images one frame at a time on a SkiaSharp canvas. A strip of series tiles
 * switches between series, a slider and a timed cine loop step through frames, pan, pinch and
 * double tap move and zoom the image, and buttons open report, attachment, share, export and
 * advanced-viewer pages. Choosing a series runs FetchSops, which turns every sop into one
 * ImageDownload per frame, replaces _sopDownloads and gives the list to a new ImageDownloader that
 * also receives this page. The public DisplayAwaitingImage and UpdateDownloadedImageNumber are the
 * page's entry points for showing a finished frame and a loading count. _currentImageIndex indexes
 * _sopDownloads and is shared by the slider, cine timer, overlay labels, laterality lookup and
 * export, while sopImage is whatever the paint handler draws.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Renderers.CustomScrollView;
using Microsoft.AppCenter.Crashes;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Services;
using Microsoft.AppCenter.Analytics;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class ImagePage : ContentPage
    {
        private Study _study;
        /// <summary>
        /// Empty for a signed-in session. When set, image URLs use the share-code endpoint, the
        /// share, export and advanced-viewer buttons stay hidden, and the value is passed on to the
        /// report and attachment pages.
        /// </summary>
        private string _shareCode = "";

        /// <summary>
        /// One entry per frame of every sop in the current series, in order, so a slider value is a
        /// direct index into it. FetchSops replaces the whole list rather than editing it.
        /// </summary>
        private List<ImageDownload> _sopDownloads;
        private Series _currentSeries;
        /// <summary>
        /// Downloader for the current list. It is cancelled on back, on disappearing and on series
        /// change, and recreated in OnAppearing for the unfinished entries.
        /// </summary>
        private ImageDownloader _downloader;
        /// <summary>
        /// Set only when OnDisappearing cancelled an existing downloader, so OnAppearing knows
        /// there is work to resume.
        /// </summary>
        private bool _downloadCancelled;
        /// <summary>
        /// Index into _sopDownloads of the frame on screen. It is reset to 0 on series change and
        /// advanced by the cine timer.
        /// </summary>
        private int _currentImageIndex;

        /// <summary>
        /// Read by the cine timer on every tick. The tick returns this value, so clearing it ends
        /// the timer.
        /// </summary>
        private bool _isCinePlaying = false;
        /// <summary>
        /// Cancelled and replaced at the start of each FetchSops.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// False while the frame on screen is queued or being downloaded again. Pan, pinch and
        /// double tap are ignored until a downloaded image is shown.
        /// </summary>
        private bool _gesturesAllowed = true;


        /// <summary>
        /// Image drawn by OnCanvasViewPaintSurface. Null leaves the canvas cleared, and any change
        /// needs InvalidateSurface to repaint.
        /// </summary>
        private SKImage sopImage;

        /// <summary>
        /// _startScale is the view scale when a pinch starts and _currentScale is the running pinch
        /// scale. The offsets are the translation committed when the last pan or pinch ended, used
        /// as the base for the next gesture.
        /// </summary>
        double _startScale, _currentScale, _xOffset, _yOffset;

        /// <summary>
        /// Needs a non-empty seriesList and a seriesView whose first child is the first series
        /// tile. That series is preselected and its images are fetched in the background.
        /// </summary>
        public ImagePage(Study study, ObservableCollection<Series> seriesList, string shareCode = "")
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = study.StudyDescription;
            lblDiagnosticWarning.FormattedText = ImagePageResources.DiagnosticWarning;
            gridDiagnosticWarning.IsVisible = RaltaBex.ShowDiagnosticWarning;

            _shareCode = shareCode;
            _study = study;
            _sopDownloads = new List<ImageDownload>();
            _cancellationToken = new CancellationTokenSource();

            // An empty list throws here. The first tile gets the selected colour that OnTappedItem
            // also applies.
            _currentSeries = seriesList[0];
            seriesView.ItemsSource = seriesList;
            seriesView.Children[0].BackgroundColor = Color.FromHex("#3399ff");

            PanGestureRecognizer panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += HandlePan;
            canvasGrid.GestureRecognizers.Add(panGesture);

            PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += HandlePinch;
            canvasGrid.GestureRecognizers.Add(pinchGesture);

            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += HandleTapped;
            // Two taps are needed, so a double tap resets zoom and pan through HandleTapped.
            tapGesture.NumberOfTapsRequired = 2;
            canvasGrid.GestureRecognizers.Add(tapGesture);

            // Shown early from the instance count. FetchSops later sets visibility again from the
            // real number of frame entries.
            if (_currentSeries.NumberOfSeriesRelatedInstances > 1)
            {
                PlayStopFAB.IsVisible = true;
            }
            if (study.ReportGuid != null)
            {
                ReportFAB.IsVisible = true;
            }
            // Sharing is offered when study sharing is allowed, or when server share options and
            // report sharing are on and a report exists. In a share-code session it is never
            // offered, and the export toolbar item needs study sharing itself.
            if (RaltaBex.StudySharingAllowed || (RaltaBex.ElvaDexServer.ShareOptionsEnabled && RaltaBex.ReportSharingAllowed && _study.ReportGuid != null))
            {
                if (string.IsNullOrWhiteSpace(shareCode))
                {
                    ShareFAB.IsVisible = true;

                    if (RaltaBex.StudySharingAllowed)
                    {
                        ToolbarItems.Add(
                            new ToolbarItem(null, "ic_btn_export", ExportStudy)
                        );
                    }
                }
            }
            if (RaltaBex.ViewAttachments && study.HasAttachments)
            {
                AttachmentsFAB.IsVisible = true;
            }
            if (RaltaBex.ElvaDexServer.EnableAdvancedViewer && string.IsNullOrEmpty(shareCode))
            {
                AdvancedViewerFAB.IsVisible = true;
            }

            activityIndicator.IsRunning = true;
            // Each series' GetImage failure is swallowed inside the loop, so one failing series
            // does not stop the rest.
            Task.Run(async () =>
            {
                foreach (Series series in seriesList)
                {
                    try
                    {
                        await series.GetImage(shareCode);
                    }
                    catch (Exception)
                    {

                    }
                }
            });
            // Fire and forget. FetchSops runs off the UI thread and posts its own UI changes to
            // the main thread.
            Task.Run(async () =>
            {
                await FetchSops(_currentSeries, shareCode);
            });
        }

        protected override bool OnBackButtonPressed()
        {
            // Stops pending downloads before leaving the page.
            if (_downloader != null)
            {
                _downloader.Cancel();
            }
            return base.OnBackButtonPressed();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // A new size invalidates the current zoom and pan offsets, so the image goes back to
            // scale 1 at the origin.
            ResetImageTransformation();

            base.OnSizeAllocated(width, height);

            // Proportional position flags pin the overlays to corners: (0,0) top-left, (0,1)
            // bottom-left and (1,1) bottom-right, each auto-sized.
            AbsoluteLayout.SetLayoutBounds(patientInfoOverlay, new Rectangle(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(patientInfoOverlay, AbsoluteLayoutFlags.PositionProportional);

            AbsoluteLayout.SetLayoutBounds(studyInfoOverlay, new Rectangle(0, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(studyInfoOverlay, AbsoluteLayoutFlags.PositionProportional);

            AbsoluteLayout.SetLayoutBounds(bottomRightInfoOverlay, new Rectangle(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(bottomRightInfoOverlay, AbsoluteLayoutFlags.PositionProportional);

            // Absolute coordinates that centre the spinner in the canvas grid, using the spinner's
            // current size.
            AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rectangle(canvasGrid.Width / 2 - activityIndicator.Width / 2, canvasGrid.Height / 2 - activityIndicator.Height / 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.None);

            // The slider rectangle is as long as the grid is tall minus 20 and 35 high. Its centre
            // works out at 25 units left of the grid's right edge and half a unit above the grid's
            // vertical middle. For a 400 by 800 grid: x = -400 + 385 = -15, y = 382, width 780,
            // height 35.
            var x =
                ( (canvasGrid.Height /2)* (-1)) + ( (canvasGrid.Width - 15));

            var y =
                    (canvasGrid.Height/ 2) - 18;

            var height1 = 35;
            var width1 = canvasGrid.Height - 20;

            // OnSizeAllocated can run many times, and removing before adding keeps exactly one
            // paint subscription.
            sopView.PaintSurface -= OnCanvasViewPaintSurface;
            sopView.PaintSurface += OnCanvasViewPaintSurface;

            AbsoluteLayout.SetLayoutBounds(slider, new Rectangle(
              x,
              y, width1, height1));
            AbsoluteLayout.SetLayoutFlags(slider, AbsoluteLayoutFlags.None);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The images still to load when another page opened over this one load on return.
            if (_downloadCancelled)
            {
                _downloadCancelled = false;
                // Only entries not yet Downloaded go to the new downloader, so New, Queued and
                // Failed frames are fetched again with the same share code.
                _downloader = new ImageDownloader(_sopDownloads.Where(x => x.State != ImageDownloadState.Downloaded).ToList(), this, _shareCode);
                Task.Run(() => _downloader.Start());
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The resume flag is set only when a downloader existed, so a page that never started
            // downloading does not create one on return.
            if (_downloader != null)
            {
                _downloader.Cancel();
                _downloadCancelled = true;
            }
        }

        void Slider_ValueChangedAsync(object sender, ValueChangedEventArgs e)
        {
            // The slider is continuous, so the value is rounded to a frame index, with 2.5
            // becoming 3. The cine timer sets _currentImageIndex before moving the slider, so
            // during playback the index already equals val, and the _isCinePlaying check keeps
            // ChangeSop running anyway.
            int val = (int)Math.Round(e.NewValue, MidpointRounding.AwayFromZero);
            if (val != _currentImageIndex || _isCinePlaying)
            {
                _currentImageIndex = val;
                ChangeSop(val);                
            }
        }

        async void PlayStopButton_Clicked(object sender, EventArgs e)
        {
            // Toggles playback from the current state.
            if (_isCinePlaying)
            {
                await CinePlay(false);
            }
            else
            {
                await CinePlay(true);
            }
        }

        async void ShareButton_Clicked(object sender, EventArgs e)
        {
            // Without server share options there is no choice to make, and the page goes straight
            // to link sharing.
            if (!RaltaBex.ElvaDexServer.ShareOptionsEnabled)
            {
                await Navigation.PushAsync(new QuickShareGeneratePage(_study), true);
                return;
            }

            List<string> options = new List<string>();
            if (RaltaBex.StudySharingAllowed)
            {
                options.Add(ButtonTexts.ViaLink);
            }
            // From server version 3.11.2 onward the with-another-user option depends on
            // ShareStudiesWithAnotherUser, while older servers use StudySharingAllowed.
            // Version.Parse throws if the server version string is malformed.
            if((System.Version.Parse(RaltaBex.ElvaDexServer.Version) >= System.Version.Parse("3.11.2") && RaltaBex.ShareStudiesWithAnotherUser) || (System.Version.Parse(RaltaBex.ElvaDexServer.Version) < System.Version.Parse("3.11.2") && RaltaBex.StudySharingAllowed))
            {
                options.Add(ButtonTexts.WithAnotherUser);
            }
            if (RaltaBex.ReportSharingAllowed && _study.ReportGuid != null)
            {
                options.Add(ButtonTexts.ReportOnly);
            }

            // Cancel or dismissal returns a value that matches none of the option texts below, so
            // nothing happens.
            var action = await DisplayActionSheet(ButtonTexts.Share, ButtonTexts.Cancel, null, options.ToArray());
            if (action == ButtonTexts.ViaLink)
            {
                await Navigation.PushAsync(new QuickShareGeneratePage(_study), true);
            }
            else if (action == ButtonTexts.WithAnotherUser)
            {
                await Navigation.PushAsync(new WebPage(WebPageType.ShareWithUser, "", _study.GUID.ToString()));
            }
            else if (action == ButtonTexts.ReportOnly)
            {
                await Navigation.PushAsync(new WebPage(WebPageType.ShareReport, "", _study.ReportGuid.HasValue ? _study.ReportGuid.Value.ToString() : null));
            }
        }

        async void ReportButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ReportPage(_study, _shareCode), true);
        }

        async void AttachmentButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AttachmentPage(_study.GUID, _shareCode), true);
        }

        async void AdvancedViewerButton_Clicked(object sender, EventArgs e)
        {
            // The extra parameters are joined with %26, the percent-encoded form of '&', so the
            // whole string stays one encoded value.
            await Navigation.PushAsync(new WebPage(WebPageType.AdvancedViewer, "" , $"id={_study.GUID}%26simpleViewer=False%26col=1%26row=1"));
        }

        async void ExportStudy()
        {
            SKImage image;
            // Exports only the frame on screen. If it is out of range or not downloaded yet, an
            // error alert is shown instead.
            if (_currentImageIndex < _sopDownloads.Count() && _sopDownloads[_currentImageIndex].SKImage != null)
            {
                image = _sopDownloads[_currentImageIndex].SKImage;
            }
            else
            {
               await  UserDialogs.Instance.AlertAsync(AlertMessages.UnableToExportStudy, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }
            
            if (image != null)
            {
                var systemsService = DependencyService.Get<ISystemService>();
                var hasAccess = true;
                // On iOS, BypassLoginOnResume is set before the photo-access request. It is
                // cleared below only once access is granted, so on refusal it stays set while the
                // settings page opens.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    RaltaBex.BypassLoginOnResume = true;
                    hasAccess = await systemsService.RequestPhotoAccess();
                }

                if (!hasAccess)
                {
                    await DisplayAlert(string.Empty, AlertMessages.PhotoAccessRequired, ButtonTexts.Ok);
                    systemsService.OpenPhotoAccessSetting();
                    return;
                }

                RaltaBex.BypassLoginOnResume = false;
                var series = _currentSeries;
                // Sets Study on the series object itself, which is the same instance held in the
                // page's series list.
                series.Study = _study;
                // Yes opens the markup editor modally inside its own navigation bar, and anything
                // else shares the raw frame at once.
                var answer = await DisplayActionSheet(AlertMessages.MarkUpImage, null, null, ButtonTexts.Yes, ButtonTexts.No);
                if (answer == ButtonTexts.Yes)
                {
                    await Navigation.PushModalAsync(
                       new NavigationPage(new ImageEditPage(series, image))
                       {
                           BarBackgroundColor = RaltaBex.NavigationBarColor,
                           BarTextColor = RaltaBex.NavigationBarTextColor
                       } , true);
                }
                else
                {
                    try
                    {
                        var webstop = image;
                        await RaltaBex.ShareImage(series, webstop, null);
                    }
                    catch (System.Exception)
                    {
                        await DisplayAlert("", AlertMessages.UnableToShareImage, ButtonTexts.Ok);
                    }
                }
            }
        }

        private void HandlePan(object sender, PanUpdatedEventArgs e)
        {
            if (_gesturesAllowed)
            {
                // Any pan shows the refresh button, and ResetImageTransformation fades it out
                // again.
                RefreshFAB.FadeTo(1, 200);

                switch (e.StatusType)
                {
                    case GestureStatus.Running:
                        {
                            // TotalX and TotalY are measured from the start of the gesture, so
                            // they are added to the committed offset. With offset 40 and TotalX
                            // -15 the view sits at 25 until Completed stores it.
                            sopView.TranslationX = _xOffset + e.TotalX;
                            sopView.TranslationY = _yOffset + e.TotalY;
                            break;
                        }

                    case GestureStatus.Completed:
                        {
                            _xOffset = sopView.TranslationX;
                            _yOffset = sopView.TranslationY;
                            break;
                        }
                }
            }
        }

        private void HandlePinch(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (_gesturesAllowed)
            {
                RefreshFAB.FadeTo(1, 200);

                switch (e.Status)
                {
                    case GestureStatus.Started:
                        {
                            // The anchor moves to the top-left so the translation maths below can
                            // treat scaling as growing from the view's origin.
                            _startScale = sopView.Scale;
                            sopView.AnchorX = 0;
                            sopView.AnchorY = 0;
                            break;
                        }

                    case GestureStatus.Running:
                        {
                            // e.Scale is the change since the previous update, so its excess over
                            // 1 is added each time, and the result never drops below 1. After a
                            // reset _currentScale is 0, so a first update of 1.1 with start scale
                            // 1 gives 0.1, which is raised to 1.
                            _currentScale += (e.Scale - 1) * _startScale;
                            _currentScale = Math.Max(1, _currentScale);

                            // ScaleOrigin is proportional, from 0 to 1. These lines turn it into a
                            // proportion of the view at its start scale, offset by where the view
                            // currently sits.
                            double renderedX = (sopView.X + _xOffset) / Width;
                            double width = Width / (sopView.Width * _startScale);
                            double originX = (e.ScaleOrigin.X - renderedX) * width;

                            double renderedY = (sopView.Y + _yOffset) / Height;
                            double height = Height / (sopView.Height * _startScale);
                            double originY = (e.ScaleOrigin.Y - renderedY) * height;

                            // Moves the view so the pinch point stays under the fingers as the
                            // scale grows past the start scale.
                            double _targetX = _xOffset - (originX * sopView.Width) * (_currentScale - _startScale);
                            double _targetY = _yOffset - (originY * sopView.Height) * (_currentScale - _startScale);

                            // Clamps the translation between -(size × (scale − 1)) and 0 so the
                            // enlarged view always covers its original area. At width 300 and
                            // scale 2 the allowed X range is -300 to 0.
                            sopView.TranslationX = Math.Min(0, Math.Max(_targetX, -sopView.Width * (_currentScale - 1)));
                            sopView.TranslationY = Math.Min(0, Math.Max(_targetY, -sopView.Height * (_currentScale - 1)));

                            sopView.Scale = _currentScale;

                            break;
                        }

                    case GestureStatus.Completed:
                        {
                            // Store the translation delta's of the wrapped view.
                            _xOffset = sopView.TranslationX;
                            _yOffset = sopView.TranslationY;
                            break;
                        }
                }
            }
        }

        private void HandleTapped(object sender, EventArgs e)
        {
            if (_gesturesAllowed)
            {
                ResetImageTransformation();
            }
        }

        async void OnTappedItem(object sender, ItemTappedEventArgs e)
        {
            // The sender is treated as the tapped tile. Any sender that is not an AbsoluteLayout
            // throws InvalidCastException.
            var layout = (AbsoluteLayout)sender;

            if (_downloader != null)
            {
                _downloader.Cancel();
            }

            // Cancelling first and then clearing the viewer stops the old series' downloads from
            // painting over the new one. ResetViewer also unhooks this handler until FetchSops
            // hooks it again.
            ResetViewer();

            await CinePlay(false);

            // Scrolling is posted to the main thread so the chosen tile is centred without waiting
            // here.
            Device.BeginInvokeOnMainThread(async () => { await seriesView.ScrollToAsync(layout, ScrollToPosition.Center, true); });

            foreach (View item in seriesView.Children)
            {
                // Every tile goes back to the unselected colour before the tapped one is
                // highlighted.
                item.BackgroundColor = Color.FromHex("#5f5f5f");
            }

            layout.BackgroundColor = Color.FromHex("#3399ff");
            Series selectedSeries = e.Item as Series;
            _currentSeries = selectedSeries;
            // Starts the new series at its first frame before the fetch sets the slider back to 0.
            _currentImageIndex = 0;

            await FetchSops(selectedSeries, _shareCode);
        }

        async Task FetchSops(Series series, string shareCode)
        {
            List<ImageDownload> newSopDownloads = new List<ImageDownload>();

            try
            {
                // The previous fetch's token and downloader are stopped before a new list is
                // built.
                if (_cancellationToken != null)
                {
                    _cancellationToken.Cancel();
                }

                _cancellationToken = new CancellationTokenSource();

                if (_downloader != null)
                {
                    _downloader.Cancel();
                }

                if (_sopDownloads != null && _sopDownloads.Any())
                {
                    _sopDownloads.ToList().Clear();
                    GC.Collect();
                }

                var sops = series.Sops;
                var imageNo = 0;
                // Each sop becomes one entry per frame, with FrameNo counted from 1 and ImageNo
                // counting sops. Sops with 1 and 3 frames give 4 entries: ImageNo 0,1,1,1 and
                // FrameNo 1,1,2,3. A sop with 0 frames adds no entries but still advances imageNo.
                foreach (Sop sop in sops)
                {
                    for (int frame = 0; frame < sop.NumberOfFrames; frame++)
                    {
                        var sopWithFramId = new Sop
                        {
                            SopInstanceUid = sop.SopInstanceUid,
                            InstanceNumber = sop.InstanceNumber,
                            NumberOfFrames = sop.NumberOfFrames,
                            FrameNo = frame + 1,
                            ImageNo = imageNo,
                            PerFrameFunctionalGroupsSequenceTag = sop.PerFrameFunctionalGroupsSequenceTag,
                            BodyPartExamined = sop.BodyPartExamined,
                            Laterality = sop.Laterality,
                            Series = sop.Series,
                            SharedFunctionalGroupsSequenceTag = sop.SharedFunctionalGroupsSequenceTag
                        };

                        string url = string.Empty;
                        // Without a share code the URL is keyed by study UID, and with one it uses
                        // the share-code endpoint. Both ask for width and height 0, quality factor
                        // 80, and the 1-based frame number.
                        if (string.IsNullOrWhiteSpace(shareCode))
                        {
                            url = $"{RaltaBex.ElvaDexServer.Url}/api/v1/images?width=0&height=0&study={_study.StudyInstanceUid}&series={series.SeriesInstanceUid}&instance={sop.SopInstanceUid}&frame={frame + 1}&qualityFactor=80";
                        }
                        else
                        {
                            url = $"{RaltaBex.ElvaDexServer.Url}/api/v1/images/shareCode?width=0&height=0&shareCode={shareCode}&series={series.SeriesInstanceUid}&instance={sop.SopInstanceUid}&frame={frame + 1}&qualityFactor=80";
                        }
                        sopWithFramId.Url = url;
                        newSopDownloads.Add(new ImageDownload(sopWithFramId, url) { State = ImageDownloadState.New });
                    }
                    imageNo++;
                }

                // The list is swapped before the UI update and the downloader start, so ChangeSop
                // and DisplayAwaitingImage index the new entries.
                _sopDownloads = newSopDownloads;

                Thread.Sleep(50);

                Device.BeginInvokeOnMainThread(() =>
                {
                    // With several entries the slider runs from 0 to Count − 1, so 4 entries give
                    // 0 to 3. Setting the value to 0 can raise ValueChanged and show the first
                    // frame through ChangeSop. One entry or none hides the slider and play button.
                    if (_sopDownloads.Count > 1)
                    {
                        slider.IsVisible = true;

                        slider.Maximum = _sopDownloads.Count - 1;
                        PlayStopFAB.IsVisible = true;

                        slider.Value = 0;

                        UpdateOverlayInfo(series);
                    }
                    else
                    {
                        slider.IsVisible = false;
                        PlayStopFAB.IsVisible = false;

                        UpdateOverlayInfo(series);
                    }

                });

                // Restores series selection, which ResetViewer removed, once the new list is in
                // place.
                seriesView.ItemSelected += OnTappedItem;

                _downloader = new ImageDownloader(newSopDownloads, this, shareCode);
                // Start runs on a pool thread and is awaited, so its exceptions reach the handlers
                // below.
                await Task.Run(() =>
                {
                    _downloader.Start();
                });
            }
            catch (HttpException ex)
            {
                // Server errors show their own message.
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
            }
            catch (System.Exception ex)
            {
                // Other failures are logged with the series GUID and the number of entries built
                // so far, and a generic alert is shown.
                this.LogError(ex,
                    new Dictionary<string, string>()
                    {
                        { "Series", _currentSeries == null ? "" : _currentSeries.GUID.ToString() },
                        { "SopDownloads", newSopDownloads.Count().ToString() }
                    });

                await DisplayAlert("", AlertMessages.UnableToDownloadImages, ButtonTexts.Ok);
            }
        }

        void ChangeSop(int index)
        {
            // Indexes outside the list are ignored.
            if (index >= 0 && index < _sopDownloads.Count)
            {
                switch (_sopDownloads[index].State)
                {
                    // A New frame shows a blank canvas and a spinner but leaves gestures as they
                    // were.
                    case ImageDownloadState.New:
                        {
                            sopImage = null;
                            sopView.InvalidateSurface();
                            activityIndicator.IsRunning = true;
                            break;
                        }

                    case ImageDownloadState.Queued:
                        {
                            // A Queued frame also blocks gestures until DisplayAwaitingImage or
                            // UpdateDownloadedImageNumber shows it.
                            sopImage = null;
                            sopView.InvalidateSurface();
                            activityIndicator.IsRunning = true;

                            _gesturesAllowed = false;
                            break;
                        }

                    case ImageDownloadState.Downloaded:
                        {
                            // If reading the downloaded image throws, the frame is requested again
                            // and treated as waiting.
                            try
                            {
                                sopImage = _sopDownloads[index].SKImage;
                                sopView.InvalidateSurface();
                                activityIndicator.IsRunning = false;

                                _gesturesAllowed = true;
                            }
                            catch (Exception)
                            {
                                _downloader.Download(_sopDownloads[index]);
                                activityIndicator.IsRunning = true;

                                _gesturesAllowed = false;
                            }

                            break;
                        }

                    case ImageDownloadState.Failed:
                        {
                            // A Failed frame is cleared and re-requested right away. The spinner
                            // keeps running until a later callback shows the image.
                            sopImage = null;
                            sopView.InvalidateSurface();

                            activityIndicator.IsRunning = true;
   
                            _downloader.Download(_sopDownloads[index]);
                            break;
                        }
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Shows a 1-based position, so index 2 of 10 reads "Im: 3/10". Laterality is
                    // looked up again only for multi-frame sops, since it can differ per frame.
                    lblImageNumber.FormattedText = $"Im: {index + 1}/{_sopDownloads.Count()}";
                    if (_sopDownloads[index].Sop.NumberOfFrames > 1)
                    {
                        UpdateLaterality();
                    }
                });
            }
        }

        async Task CinePlay(bool play)
        {

            // Both branches run on a pool thread and post the button icon change to the main
            // thread.
            if(play)
            {
               await Task.Run(() => {
                    _isCinePlaying = true;

                    Device.BeginInvokeOnMainThread(() => { PlayStopFAB.Image = "ic_btn_stop.png"; });

                    // Every 500 ms the index advances, wrapping from the last entry to 0; with 4
                    // entries index 3 becomes 0. Setting slider.Value then drives
                    // Slider_ValueChangedAsync and ChangeSop.
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        if (_isCinePlaying)
                        {
                            if (_currentImageIndex == _sopDownloads.Count - 1)
                            {
                                _currentImageIndex = 0;
                            }
                            else
                            {
                                _currentImageIndex++;
                            }

                            slider.Value = _currentImageIndex;
                        }

                        // Returning false stops the timer, so stopping takes effect at the next
                        // tick.
                        return _isCinePlaying;
                    });
                });
            }
            else
            {
                await Task.Run(() => {
                    // Clearing the flag ends any running timer at its next tick.
                    _isCinePlaying = false;

                    Device.BeginInvokeOnMainThread(() => { PlayStopFAB.Image = "ic_btn_play_arrow"; });

                    return _isCinePlaying;
                });
            }
        }

        void ResetViewer()
        {
            // Series taps are ignored until FetchSops subscribes again.
            seriesView.ItemSelected -= OnTappedItem;

            sopImage = null;
            sopView.InvalidateSurface();
            activityIndicator.IsRunning = true;

            slider.IsVisible = false;

            ResetImageTransformation();
        }

        void ResetImageTransformation()
        {
            // Set to 0, not 1. The next pinch raises it to at least 1 through Math.Max.
            _currentScale = 0;

            sopView.Scale = 1;
            // Anchors are copied from the canvas grid, undoing the top-left anchor set by a pinch.
            sopView.AnchorX = canvasGrid.AnchorX;
            sopView.AnchorY = canvasGrid.AnchorY;
            sopView.TranslationX = 0;
            sopView.TranslationY = 0;
            _xOffset = 0;
            _yOffset = 0;

            // The refresh button hides while no gesture has moved the image.
            RefreshFAB.FadeTo(0, 200);
        }

        void UpdateOverlayInfo(Series series)
        {
            lblPatientId.FormattedText = _study.PatientId;
            lblPatientName.FormattedText = _study.FormattedPatientName;
            // The parsed birth date is shown as two-digit day, short month name and four-digit
            // year.
            lblPatientDob.FormattedText = _study.ParsePatientsBirthDate().ToString("dd MMM yyyy");
            lblImageNumber.FormattedText = $"Im: {_currentImageIndex + 1}/{_sopDownloads.Count()}";

            lblAccession.FormattedText = _study.AccessionNumber;
            lblSeriesDescription.FormattedText = series.SeriesDescription;

            UpdateLaterality();

            // The body part is shown only when the current entry exists and has a non-empty value.
            // Otherwise the label is cleared.
            if(_sopDownloads.Count > 0 && _currentImageIndex < _sopDownloads.Count  && _sopDownloads[_currentImageIndex] != null &&  _sopDownloads[_currentImageIndex].Sop != null && !string.IsNullOrEmpty(_sopDownloads[_currentImageIndex].Sop.BodyPartExamined))
            {
                lblBodyPart.FormattedText = "Body Part: " + _sopDownloads[_currentImageIndex].Sop.BodyPartExamined;
            }
            else
            {
                lblBodyPart.FormattedText = "";
            }     

        }

        void OnCanvasViewPaintSurface(object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            // Clearing first means a null sopImage leaves a blank canvas.
            canvas.Clear();

            if (sopImage != null)
            {
                // Determine the scale factor to use
                float scale = Math.Min((float)info.Width / sopImage.Width, (float)info.Height / sopImage.Height);

                // Calculate rectangle to display bitmap in
                float width = info.Width - (scale * sopImage.Width);
                float height = info.Height - (scale * sopImage.Height);

                // The leftover space is split evenly to centre the image. For a 1000×800 canvas
                // and a 500×500 image, the scale is 1.6, the image is drawn at 800×800, and left
                // is 100 with top 0.
                float left = width / 2;
                float top = height / 2;

                var rect = new SKRect(left, top, left + scale * sopImage.Width, top + scale * sopImage.Height);

                // Display the bitmap
                canvas.DrawImage(sopImage, rect, null);
            }
        }

        private void UpdateLaterality()
        {
            var laterality = GetLaterality();

            // An empty laterality clears the label instead of showing a bare prefix.
            if (!string.IsNullOrEmpty(laterality))
            {
                lblLaterality.FormattedText = "Laterality: " + laterality;
            }
            else
            {
                lblLaterality.FormattedText = "";
            }
        }

        private string GetLaterality()
        {
            try
            {
                // The lookup order is the per-frame group entry for this frame, then the shared
                // group, then the sop's own Laterality.
                var sop = _sopDownloads[_currentImageIndex].Sop;

                if (sop.PerFrameFunctionalGroupsSequenceTag != null && sop.PerFrameFunctionalGroupsSequenceTag.Count > 0)
                {
                    // FrameNo is 1-based, so frame 3 reads item 2. A per-frame list shorter than
                    // the frame count throws and goes to the catch below.
                    var perFrameFunctionalGroupsSequenceTag =
                        sop.PerFrameFunctionalGroupsSequenceTag[sop.FrameNo - 1];

                    if (perFrameFunctionalGroupsSequenceTag != null && perFrameFunctionalGroupsSequenceTag.FrameLaterality != null)
                    {
                        return perFrameFunctionalGroupsSequenceTag.FrameLaterality;
                    }
                }

                if (sop.SharedFunctionalGroupsSequenceTag != null && sop.SharedFunctionalGroupsSequenceTag.FrameLaterality != null)
                {
                    return sop.SharedFunctionalGroupsSequenceTag.FrameLaterality;
                }

                return sop.Laterality;
            }
            catch (Exception ex)
            {
                // Errors are logged with the series, index and frame number, and an empty string
                // is returned, which clears the laterality label.
                this.LogError(ex,
                new Dictionary<string, string>()
                {
                        { "Series", _currentSeries == null ? "" : _currentSeries.GUID.ToString() },
                        { "CurrentImageIndex", _currentImageIndex.ToString() },
                        { "FrameNo", _sopDownloads?.ElementAtOrDefault(_currentImageIndex)?.Sop?.FrameNo.ToString() }
                });
            }

            return string.Empty;
        }

        private void LogError(Exception ex, Dictionary<string, string> data)
        {
            try
            {
                // Every report carries the study GUID alongside the caller's keys.
                var properties = new Dictionary<string, string>()
                {
                    { "Study", _study?.GUID.ToString()}
                };

                // A caller key equal to "Study" makes Add throw. The outer catch swallows that, so
                // nothing is reported.
                data.ToList().ForEach(x => { properties.Add(x.Key, x.Value); });

                // Failures inside logging are swallowed so error reporting never throws into its
                // caller.
                Crashes.TrackError(ex, properties);
            }
            catch(Exception) { }
        }

        public void DisplayAwaitingImage(ImageDownload imageDownload)
        {
            var sop = imageDownload.Sop;
            if (_sopDownloads != null && _sopDownloads.Count() > 0 && _currentImageIndex < _sopDownloads.Count())
            {
                if (_sopDownloads[_currentImageIndex] != null)
                {
                    var currentSop = _sopDownloads[_currentImageIndex].Sop;
                    // Downloads finish in any order, and some may belong to a previous series. A
                    // frame is shown only if it matches the current entry by both SopInstanceUid
                    // and FrameNo.
                    if (currentSop != null && currentSop.SopInstanceUid.Equals(sop.SopInstanceUid))
                    {
                        if (currentSop.FrameNo.Equals(sop.FrameNo))
                        {
                            // Posted to the main thread because download callbacks can arrive from
                            // background threads. Showing the frame also re-enables gestures and
                            // reveals the slider and play button for multi-frame lists.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                sopImage = imageDownload.SKImage;
                                sopView.InvalidateSurface();
                                activityIndicator.IsRunning = false;
                                if (_sopDownloads.Count() > 1)
                                {
                                    slider.IsVisible = true;
                                    PlayStopFAB.IsVisible = true;
                                }

                                _gesturesAllowed = true;
                            });
                        }
                    }
                }
            }
        }

        public void UpdateDownloadedImageNumber()
        {
            Task.Run(() =>
            {
                int downloadedImagesNumber = 0;

                if (_sopDownloads != null && _sopDownloads.Count() > 0)
                {
                    // Counts finished entries so the label reads, for example, "Loading 3 of 10
                    // images". The label is cleared once all are done.
                    downloadedImagesNumber = _sopDownloads.Count(x => x.State == ImageDownloadState.Downloaded);
                }

                if (downloadedImagesNumber != _sopDownloads.Count())
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblDownloadedImageNumber.FormattedText = $"Loading {downloadedImagesNumber} of {_sopDownloads.Count()} images";
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblDownloadedImageNumber.FormattedText = "";
                    });
                }

                // Also covers a current frame that finished without going through
                // DisplayAwaitingImage, showing it and re-enabling gestures on the main thread.
                if(_sopDownloads[_currentImageIndex].State == ImageDownloadState.Downloaded)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        sopImage = _sopDownloads[_currentImageIndex].SKImage;
                        sopView.InvalidateSurface();
                        activityIndicator.IsRunning = false;

                        _gesturesAllowed = true;
                    });
                }
            });
        }
    }
}
