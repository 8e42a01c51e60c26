/*
 * Shows a study's images one series at a time and lets the user page, zoom, pan, play and export
 * them. The constructor highlights the first series and wires the gestures, then FetchSops turns
 * every instance of the chosen series into one ImageDownload per frame and hands that list to an
 * ImageDownloader. The slider, the cine timer and series taps all move through _currentImageIndex
 * and ChangeSop, and the paint handler draws whatever sopImage holds. DisplayAwaitingImage and
 * UpdateDownloadedImageNumber are the public entry points that update the view as a frame's
 * download state changes. Each series switch replaces _sopDownloads and _downloader, and
 * ResetViewer detaches the ItemSelected handler that FetchSops attaches again, so each switch
 * keeps one subscription.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Renderers.CustomSlider;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using static Xamarin.Forms.AbsoluteLayout;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePage : ContentPage
    {
        /// <summary>
        /// Study whose description, patient data and UIDs feed the title, the overlays and every
        /// image URL.
        /// </summary>
        Study _study;
        /// <summary>
        /// Empty when the study is opened by its owner. A non-empty code switches URLs to the
        /// share-code endpoint and keeps the share and export buttons hidden.
        /// </summary>
        string _shareCode = "";
        /// <summary>
        /// One entry per frame of the current series, in display order. The slider value indexes
        /// into it, and FetchSops replaces the whole list on each series change.
        /// </summary>
        List<ImageDownload> _sopDownloads;
        Series _currentSeries;
        /// <summary>
        /// Downloader for the current series only. It is cancelled on back, on disappearing and
        /// before another series is fetched.
        /// </summary>
        ImageDownloader _downloader;
        /// <summary>
        /// Zero-based position in _sopDownloads of the frame on screen. It is shared by the slider,
        /// the cine timer, the overlays and the download callbacks.
        /// </summary>
        int _currentImageIndex = 0;
        /// <summary>
        /// Checked by the cine timer on every tick. Setting it to false ends the timer at its next
        /// tick.
        /// </summary>
        bool _isCinePlaying = false;
        /// <summary>
        /// Set to false while a queued or re-downloaded frame is loading, so pan, pinch and double
        /// tap are ignored. It is set back to true once a frame is actually drawn.
        /// </summary>
        bool _gesturesAllowed = true;
        /// <summary>
        /// Image the paint handler draws; null paints an empty canvas.
        /// </summary>
        SKImage sopImage;
        /// <summary>
        /// Replaced by FetchSops on every series fetch, after the previous source has been
        /// cancelled.
        /// </summary>
        CancellationTokenSource _cancellationToken;

        /// <summary>
        /// Scale of sopView at the moment the current pinch began.
        /// </summary>
        double _startScale;
        /// <summary>
        /// Accumulated zoom factor. ResetImageTransformation sets it to 0, and the pinch clamp
        /// lifts it back to 1.
        /// </summary>
        double _currentScale;
        /// <summary>
        /// Translation committed when the last gesture completed. The next pan or pinch builds on
        /// these offsets.
        /// </summary>
        double _xOffset;
        double _yOffset;

        /// <summary>
        /// seriesList must hold at least one series: element 0 becomes the current series, and the
        /// first child of seriesView gets the selected highlight colour.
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

            _currentSeries = seriesList[0];
            seriesView.ItemsSource = seriesList;
            ((VisualElement)seriesView.Children[0]).BackgroundColor = Color.FromHex("#3399ff");

            PanGestureRecognizer panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += HandlePan;
            canvasGrid.GestureRecognizers.Add(panGesture);

            PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += HandlePinch;
            canvasGrid.GestureRecognizers.Add(pinchGesture);

            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += HandleTapped;
            tapGesture.NumberOfTapsRequired = 2;
            canvasGrid.GestureRecognizers.Add(tapGesture);

            // The play button is shown up front when the first series has several instances.
            // FetchSops later sets its visibility from the real frame count.
            if (_currentSeries.NumberOfSeriesRelatedInstances > 1)
            {
                PlayStopFAB.IsVisible = true;
            }

            // The report button needs the global flag, a released report, and either a report id
            // or a report GUID.
            if (RaltaBex.ShowReportButton && study.IsReportReleased())
            {
                if (study.ReportId.HasValue || _study.ReportGuid.HasValue)
                {
                    ReportFAB.IsVisible = true;
                }
            }

            // Sharing and export are offered only for studies not opened through a share code.
            if (RaltaBex.SharingAllowed && string.IsNullOrWhiteSpace(shareCode))
            {
                ShareFAB.IsVisible = true;

                ToolbarItems.Add(new ToolbarItem(null, "ic_btn_export", ExportStudy));
            }

            // The spinner runs until the first frame of the series is drawn.
            activityIndicator.IsRunning = true;

            //service request
            Task.Run(async () =>
            {
                // GetImage is called for every series in turn. An exception from one series is
                // swallowed so the loop carries on with the rest.
                foreach (var item in seriesList)
                {
                    try
                    {
                        await item.GetImage(shareCode);
                    }
                    catch (Exception) { }
                }
            });

            // Queued on the main thread so FetchSops runs after the constructor finishes and
            // touches the slider and overlays from the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await FetchSops(_currentSeries, shareCode);
            });
        }

        /// <summary>
        /// Stops outstanding frame downloads before the page is popped.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (_downloader != null)
            {
                _downloader.Cancel();
            }

            return base.OnBackButtonPressed();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            // Zoom and pan are dropped on every size change, because their offsets were worked out
            // for the old view size.
            ResetImageTransformation();

            base.OnSizeAllocated(width, height);

            //This has to be called each time with a new rectangle
            //It seems to set it from the start.And you can not overrule the new values.
            SetLayoutBounds(patientInfoOverlay, new Rectangle(0, 0, AutoSize, AutoSize));
            SetLayoutFlags(patientInfoOverlay, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional);

            SetLayoutBounds(studyInfoOverlay, new Rectangle(0, 1, AutoSize, AutoSize));
            SetLayoutFlags(studyInfoOverlay, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional);

            SetLayoutBounds(bottomRightInfoOverlay, new Rectangle(1, 1, AutoSize, AutoSize));
            SetLayoutFlags(bottomRightInfoOverlay, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional);

            // Centres the spinner in absolute units. For example, a 400x800 grid and a 40x40
            // spinner give a top-left corner of (180, 380).
            SetLayoutBounds(activityIndicator, new Rectangle(canvasGrid.Width / 2 - activityIndicator.Width / 2, canvasGrid.Height / 2 - activityIndicator.Height / 2, AutoSize, AutoSize));

            SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.None);

            // For a 400x800 grid this gives x = -400 + 385 = -15, y = 382 and a width of 780. The
            // box centre is then at (375, 399.5): 25 units from the right edge and at half height.
            double x = ((canvasGrid.Height / 2) * -1) + (canvasGrid.Width - 15);
            double y = (canvasGrid.Height / 2) - 18;
            int height_ = 35;
            double width_ = canvasGrid.Height - 20;

            // OnSizeAllocated runs many times, so the handler is removed before it is added to
            // keep a single subscription.
            sopView.PaintSurface -= OnCanvasViewPaintSurface;
            sopView.PaintSurface += OnCanvasViewPaintSurface;

            SetLayoutBounds(slider, new Rectangle(x, y, width_, height_));
            SetLayoutFlags(slider, AbsoluteLayoutFlags.None);
        }
        /// <summary>
        /// Leaving the page by any route cancels the running downloads.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (_downloader != null)
            {
                _downloader.Cancel();
            }
        }

        void Slider_ValueChangedAsync(object sender, ValueChangedEventArgs e)
        {
            // The slider reports doubles, and rounding away from zero maps 2.5 to 3.
            int nValue = (int)Math.Round(e.NewValue, MidpointRounding.AwayFromZero);

            // The cine timer advances _currentImageIndex before it sets slider.Value, so the new
            // value equals the stored index. Without the _isCinePlaying test, playback would never
            // change the frame.
            if (nValue != _currentImageIndex || _isCinePlaying)
            {
                _currentImageIndex = nValue;

                ChangeSop(nValue);
            }
        }

        async void PlayStopButton_Clicked(object sender, EventArgs e)
        {
            if (_isCinePlaying) //stop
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
            await Navigation.PushAsync(new QuickShareGeneratePage(_study));
        }
        async void ReportButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ReportPage(_study, _shareCode));
        }

        /// <summary>
        /// Exports the frame currently shown, and only once it is downloaded. Otherwise the user
        /// gets an error alert and nothing else happens.
        /// </summary>
        async void ExportStudy()
        {
            SKImage image = null;

            // The bounds test covers a stale index left over after the list was replaced by a
            // smaller series.
            if (_currentImageIndex < _sopDownloads.Count() && _sopDownloads[_currentImageIndex].SKImage != null)
            {
                image = _sopDownloads[_currentImageIndex].SKImage;
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToExportStudy, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }

            if (image != null)
            {
                ISystemService systemsService = DependencyService.Get<ISystemService>();
                //iOS only: check if we are permitted to access the image library
                bool isPhotoAccessGranted = true;
                // On iOS the photo permission prompt can send the app to the background.
                // BypassLoginOnResume is set around the request so returning from the prompt is
                // not treated as a normal resume; it is cleared again whatever the answer.
                if (Device.RuntimePlatform == "iOS")
                {
                    RaltaBex.BypassLoginOnResume = true;
                    isPhotoAccessGranted = await systemsService.RequestPhotoAccess();
                    RaltaBex.PromptLoginOnResume = false;
                }

                // When access is refused, the user is told why and sent to the photo access
                // settings.
                if (!isPhotoAccessGranted)
                {
                    RaltaBex.BypassLoginOnResume = false;
                    await DisplayAlert(string.Empty, AlertMessages.PhotoAccessRequired, ButtonTexts.Ok);
                    systemsService.OpenPhotoAccessSetting();
                }
                else
                {
                    RaltaBex.BypassLoginOnResume = false;

                    var _selectedSeries = _currentSeries;
                    // The current series is handed to the edit page together with its study.
                    _selectedSeries.Study = _study;

                    // Only an exact Yes opens the markup editor. No, or dismissing the sheet,
                    // falls through to direct sharing.
                    var result = await DisplayActionSheet(AlertMessages.MarkUpImage, null, null, new string[] { ButtonTexts.Yes, ButtonTexts.No });

                    if (result == ButtonTexts.Yes)
                    {
                        await Navigation.PushModalAsync(new NavigationPage(new ImageEditPage(_selectedSeries, image))
                        {
                            BarBackgroundColor = RaltaBex.NavigationBarColor,
                            BarTextColor = RaltaBex.NavigationBarTextColor
                        });
                    }
                    else //share directly
                    {
                        // Direct sharing is queued on the main thread, and any exception from it
                        // becomes an alert instead of escaping.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                await RaltaBex.ShareImage(image);
                            }
                            catch (Exception)
                            {
                                await DisplayAlert("", AlertMessages.UnableToShareImage, ButtonTexts.Ok);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The view moves by the committed offset plus the total drag. For example, an offset of 10
        /// and a TotalX of 30 place it at 40, and 40 is stored when the pan completes.
        /// </summary>
        void HandlePan(object sender, PanUpdatedEventArgs e)
        {
            if (_gesturesAllowed)
            {
                // RefreshFAB fades in on any gesture and fades out again in
                // ResetImageTransformation.
                RefreshFAB.FadeTo(1, 200);

                switch (e.StatusType)
                {
                    case GestureStatus.Running:
                        // Translate the wrapped user interface element.
                        sopView.TranslationX = _xOffset + e.TotalX;
                        sopView.TranslationY = _yOffset + e.TotalY;
                        break;

                    case GestureStatus.Completed:
                        // Store the translation applied during the pan
                        _xOffset = sopView.TranslationX;
                        _yOffset = sopView.TranslationY;
                        break;
                }
            }
        }
        void HandlePinch(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (_gesturesAllowed)
            {
                RefreshFAB.FadeTo(1, 200);

                switch (e.Status)
                {
                    case GestureStatus.Started:
                        _startScale = sopView.Scale;
                        // The anchor moves to the top-left corner so the translation maths below
                        // can treat the view origin as (0,0).
                        sopView.AnchorX = 0;
                        sopView.AnchorY = 0;
                        break;

                    case GestureStatus.Running:

                        // Each update adds (e.Scale - 1) times the start scale. With a start scale
                        // of 1 and e.Scale 1.1, the zoom grows by 0.1. Right after a reset the
                        // value is 0, so the first update gives 0.1 and the clamp raises it to 1.
                        _currentScale += (e.Scale - 1) * _startScale;
                        _currentScale = Math.Max(1, _currentScale);

                        // Converts the pinch origin into a fraction of the view, allowing for the
                        // view's current offset and the scale at the start of the pinch.
                        double renderedX = (sopView.X + _xOffset) / Width;
                        double deltaWidth = Width / (sopView.Width * _startScale);
                        double originX = (e.ScaleOrigin.X - renderedX) * deltaWidth;

                        double renderedY = (sopView.Y + _yOffset) / Height;
                        double deltaHeight = Height / (sopView.Height * _startScale);
                        double originY = (e.ScaleOrigin.Y - renderedY) * deltaHeight;

                        // Shifts the view by the pinch point's pixel position times the growth in
                        // scale, so the point under the fingers stays roughly in place.
                        double targetX = _xOffset - (originX * sopView.Width) * (_currentScale - _startScale);
                        double targetY = _yOffset - (originY * sopView.Height) * (_currentScale - _startScale);

                        // Clamps the translation so the enlarged view still covers its box. For
                        // example, a width of 400 at scale 2 keeps TranslationX between -400 and
                        // 0.
                        sopView.TranslationX = Math.Min(0, Math.Max(targetX, -sopView.Width * (_currentScale - 1)));
                        sopView.TranslationY = Math.Min(0, Math.Max(targetY, -sopView.Height * (_currentScale - 1)));
                        sopView.Scale = _currentScale;
                        break;
                    case GestureStatus.Completed:
                        // Store the translation delta's of the wrapped user interface element.
                        _xOffset = sopView.TranslationX;
                        _yOffset = sopView.TranslationY;
                        break;
                }
            }
        }
        /// <summary>
        /// A double tap drops all zoom and pan.
        /// </summary>
        void HandleTapped(object sender, EventArgs e)
        {
            if (_gesturesAllowed)
            {
                ResetImageTransformation();
            }
        }

        /// <summary>
        /// The order matters: cancel the old downloads, reset the viewer (which detaches this
        /// handler), stop cine, highlight the tapped row, then fetch from frame 0. FetchSops
        /// attaches the handler again.
        /// </summary>
        async void OnTappedItem(object sender, ItemTappedEventArgs e)
        {
            var layout = (AbsoluteLayout)sender;

            if (_downloader != null)
            {
                _downloader.Cancel();
            }

            ResetViewer();

            await CinePlay(false);

            Device.BeginInvokeOnMainThread(async () =>
            {
                await seriesView.ScrollToAsync(layout, ScrollToPosition.Center, true);
            });

            // Every row is painted grey first, so only the tapped row ends up with the selected
            // blue.
            foreach (View item in seriesView.Children)
            {
                item.BackgroundColor = Color.FromHex("#5f5f5f");
            }

            layout.BackgroundColor = Color.FromHex("#3399ff");

            var series = e.Item as Series;
            _currentSeries = series;

            _currentImageIndex = 0;

            await FetchSops(series, _shareCode);
        }


        async Task FetchSops(Series series, string shareCode)
        {
            var newSopDownloads = new List<ImageDownload>();
            try
            {
                // The previous source is cancelled before a new one is made for this fetch.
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

                var sopList = series.Sops;

                int imageNo = 0;
                // Each instance expands into one entry per frame, while imageNo counts instances.
                // For example, instances with 1 and 3 frames give 4 entries with ImageNo 0,1,1,1
                // and FrameNo 1,1,2,3.
                foreach (var sop in sopList)
                {
                    for (int frameNo = 0; frameNo < sop.NumberOfFrames; frameNo++)
                    {
                        var split = new Sop()
                        {
                            SopInstanceUid = sop.SopInstanceUid,
                            InstanceNumber = sop.InstanceNumber,
                            NumberOfFrames = sop.NumberOfFrames,
                            FrameNo = frameNo + 1,
                            ImageNo = imageNo,
                            PerFrameFunctionalGroupsSequenceTag = sop.PerFrameFunctionalGroupsSequenceTag,
                            BodyPartExamined = sop.BodyPartExamined,
                            Laterality = sop.Laterality,
                            Series = sop.Series,
                            SharedFunctionalGroupsSequenceTag = sop.SharedFunctionalGroupsSequenceTag
                        };

                        // Frame numbers in the URL are one-based. Owned studies are requested by
                        // study UID, shared ones by share code.
                        var url = string.Empty;
                        if (string.IsNullOrWhiteSpace(shareCode))
                        {
                            url = $"{RaltaBex.ElvaDexServer}/api/v1/images?width=0&height=0&study={_study.StudyInstanceUid}&series={series.SeriesInstanceUid}&instance={sop.SopInstanceUid}&frame={frameNo + 1}&qualityFactor=80";
                        }
                        else
                        {
                            url = $"{RaltaBex.ElvaDexServer}/api/v1/images/shareCode?width=0&height=0&shareCode={shareCode}&series={series.SeriesInstanceUid}&instance={sop.SopInstanceUid}&frame={frameNo + 1}&qualityFactor=80";
                        }

                        split.Url = url;
                        // Entries start in the New state, and their later state drives ChangeSop.
                        newSopDownloads.Add(new ImageDownload(split, url) { State = ImageDownloadState.New });
                    }
                    imageNo++;
                }

                // The new list is published before the downloader starts, so callbacks and slider
                // moves index the current series.
                _sopDownloads = newSopDownloads;

                System.Threading.Thread.Sleep(50);

                // The slider maximum is the entry count minus one, so 4 entries give positions 0
                // to 3. A single-frame series hides both the slider and the play button.
                Device.BeginInvokeOnMainThread(() =>
                {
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

                // Attaches the series tap handler again after ResetViewer removed it.
                seriesView.ItemSelected += OnTappedItem;

                //image requests
                _downloader = new ImageDownloader(newSopDownloads, this, shareCode);

                // Start runs on the thread pool, and the fetch waits for it to return.
                await Task.Run(() =>
                {
                    _downloader.Start();
                });
            }
            catch (HttpException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }
            catch (Exception ex)
            {
                // The tap handler that ResetViewer took off is put back, so another series can
                // still be picked.
                seriesView.ItemSelected -= OnTappedItem;
                seriesView.ItemSelected += OnTappedItem;
                LogError(ex, new Dictionary<string, string>
                {
                   { "Series", _currentSeries == null ? "" : _currentSeries.GUID.ToString() },
                   { "SopDownloads", $"{newSopDownloads.Count()}" }
                });

                await DisplayAlert("", AlertMessages.UnableToDownloadImages, ButtonTexts.Ok);
            }
        }
        /// <summary>
        /// Shows the frame at index according to its download state. An index outside the list is
        /// ignored.
        /// </summary>
        void ChangeSop(int index)
        {
            if (index >= 0 && index < _sopDownloads.Count)
            {
                switch (_sopDownloads[index].State)
                {
                    // A frame not yet queued shows a blank canvas and the spinner. Gestures stay
                    // as they were.
                    case ImageDownloadState.New:
                        sopImage = null;
                        sopView.InvalidateSurface();
                        activityIndicator.IsRunning = true;
                        break;
                    case ImageDownloadState.Queued:
                        sopImage = null;
                        sopView.InvalidateSurface();
                        activityIndicator.IsRunning = true;
                        _gesturesAllowed = false;
                        break;
                    // Reading SKImage can throw for a bad file. That case starts a new download of
                    // the frame and locks gestures until it arrives.
                    case ImageDownloadState.Downloaded:
                        try
                        {
                            sopImage = _sopDownloads[index].SKImage;
                            sopView.InvalidateSurface();
                            activityIndicator.IsRunning = false;
                            _gesturesAllowed = true;
                        }
                        catch (Exception) //corrupted file
                        {
                            _downloader.Download(_sopDownloads[index]);
                            activityIndicator.IsRunning = true;
                            _gesturesAllowed = false;
                        }
                        break;
                    // A failed frame is requested again each time it is selected.
                    case ImageDownloadState.Failed:
                        sopImage = null;
                        sopView.InvalidateSurface();
                        activityIndicator.IsRunning = true;
                        _downloader.Download(_sopDownloads[index]);
                        break;
                }

                // The label is one-based, so index 2 of 10 reads "Im: 3/10". Laterality is
                // refreshed only for multi-frame instances, where it can differ per frame.
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblImageNumber.FormattedText = $"Im: {index + 1}/{_sopDownloads.Count()}";

                    if (_sopDownloads[index].Sop.NumberOfFrames > 1)
                    {
                        UpdateLaterality();
                    }
                });
            }
        }

        /// <summary>
        /// Playing sets the flag, swaps the icon and starts a 500 ms timer that steps the index and
        /// wraps from the last frame to 0. With 3 frames the sequence is 0,1,2,0. The timer ends
        /// when it returns false.
        /// </summary>
        async Task CinePlay(bool play)
        {
            if (play) //play
            {
                await Task.Run(() =>
                {
                    _isCinePlaying = true;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PlayStopFAB.Image = "ic_btn_stop.png";
                    });

                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        if (_isCinePlaying)
                        {
                            if (_currentImageIndex == _sopDownloads.Count - 1) //restart cine
                            {
                                _currentImageIndex = 0;
                            }
                            else
                            {
                                _currentImageIndex++;
                            }

                            // The frame is not drawn here. Setting the slider value goes through
                            // the slider's change handler, which calls ChangeSop.
                            slider.Value = _currentImageIndex;
                        }

                        return _isCinePlaying;
                    });
                });
            }
            else
            {
                // Stopping clears the flag and restores the play icon. The timer sees the flag at
                // its next tick and ends.
                await Task.Run(() =>
                {
                    _isCinePlaying = false;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PlayStopFAB.Image = "ic_btn_play_arrow";
                    });

                    return _isCinePlaying;
                });
            }
        }
        /// <summary>
        /// Clears the canvas, shows the spinner, hides the slider and detaches the series tap
        /// handler until FetchSops attaches it again.
        /// </summary>
        void ResetViewer()
        {
            seriesView.ItemSelected -= OnTappedItem;

            sopImage = null;
            sopView.InvalidateSurface();
            activityIndicator.IsRunning = true;
            slider.IsVisible = false;

            ResetImageTransformation();
        }

        /// <summary>
        /// Returns the view to scale 1 with no translation and copies canvasGrid's anchor.
        /// _currentScale goes to 0, and the next pinch clamp turns that into 1.
        /// </summary>
        void ResetImageTransformation()
        {
            _currentScale = 0;

            sopView.Scale = 1;
            sopView.AnchorX = canvasGrid.AnchorX;
            sopView.AnchorY = canvasGrid.AnchorY;
            sopView.TranslationX = 0;
            sopView.TranslationY = 0;
            _xOffset = 0;
            _yOffset = 0;

            RefreshFAB.FadeTo(0, 200);
        }

        void UpdateOverlayInfo(Series series)
        {
            // The birth date is formatted as a two-digit day, an abbreviated month and a
            // four-digit year.
            lblPatientId.FormattedText = _study.PatientId;
            lblPatientName.FormattedText = _study.FormattedPatientName;
            lblPatientDob.FormattedText = _study.ParsePatientsBirthDate().ToString("dd MMM yyyy");
            lblImageNumber.FormattedText = $"Im: {_currentImageIndex + 1}/{_sopDownloads.Count()}";
            lblAccession.FormattedText = _study.AccessionNumber;
            lblSeriesDescription.FormattedText = series.SeriesDescription;
            UpdateLaterality();

            // The body part comes from the current frame's instance. Any missing link in the
            // chain, or an empty value, blanks the label.
            if (_sopDownloads.Count > 0 && _currentImageIndex < _sopDownloads.Count && _sopDownloads[_currentImageIndex] != null
                && _sopDownloads[_currentImageIndex].Sop != null
                && !string.IsNullOrEmpty(_sopDownloads[_currentImageIndex].Sop.BodyPartExamined))
            {
                lblBodyPart.FormattedText = "Body Part: " + _sopDownloads[_currentImageIndex].Sop.BodyPartExamined;
            }
            else
            {
                lblBodyPart.FormattedText = "";
            }
        }

        /// <summary>
        /// Fits the image inside the canvas without distortion and centres it. For example, a
        /// 1000x2000 canvas and a 500x500 image give a scale of 2, so the image is drawn as
        /// 1000x1000 starting at y = 500.
        /// </summary>
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;
            canvas.Clear();

            if (sopImage != null)
            {
                // Calculate rectangle for displaying bitmap
                float scale = Math.Min((float)info.Width / sopImage.Width,
                                       (float)info.Height / sopImage.Height);
                float x = (info.Width - scale * sopImage.Width) / 2;
                float y = (info.Height - scale * sopImage.Height) / 2;
                SKRect rect = new SKRect(x, y, x + scale * sopImage.Width, y + scale * sopImage.Height);
                canvas.DrawImage(sopImage, rect);
            }
        }

        void UpdateLaterality()
        {
            string laterality = GetLaterality();

            if (!string.IsNullOrEmpty(laterality))
            {
                lblLaterality.FormattedText = "Laterality: " + laterality;
            }
            else
            {
                lblLaterality.FormattedText = "";
            }
        }

        /// <summary>
        /// Picks the laterality for the current frame in this order: the per-frame entry at FrameNo
        /// - 1, then the shared group value, then the instance's own value. Any exception is logged
        /// and yields an empty string.
        /// </summary>
        string GetLaterality()
        {
            try
            {
                Sop sop = _sopDownloads[_currentImageIndex].Sop;
                if (sop.PerFrameFunctionalGroupsSequenceTag != null && sop.PerFrameFunctionalGroupsSequenceTag.Count > 0)
                {
                    PerFrameFunctionalGroupsSequenceTag perFrameTag = sop.PerFrameFunctionalGroupsSequenceTag[sop.FrameNo - 1];
                    if (perFrameTag != null && perFrameTag.FrameLaterality != null)
                    {
                        return perFrameTag.FrameLaterality;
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
                LogError(ex, new Dictionary<string, string>
                {
                    { "Series", _currentSeries == null ? "" : _currentSeries.GUID.ToString() },
                    { "CurrentImageIndex", $"{_currentImageIndex}" },
                    { "FrameNo", $"{_currentImageIndex}" },

                });
                return string.Empty;
            }
        }

        /// <summary>
        /// Acts only when the finished download matches the frame on screen by both instance UID
        /// and frame number. In that case it draws the frame, stops the spinner, shows the slider
        /// and play button for multi-frame lists, and allows gestures again.
        /// </summary>
        public void DisplayAwaitingImage(ImageDownload imageDownload)
        {
            Sop sop = imageDownload.Sop;

            if (_sopDownloads != null && _sopDownloads.Count() > 0 && _currentImageIndex < _sopDownloads.Count() && _sopDownloads[_currentImageIndex] != null)
            {
                Sop currentSop = _sopDownloads[_currentImageIndex].Sop;

                if (currentSop != null)
                {
                    if (currentSop.SopInstanceUid.Equals(sop.SopInstanceUid))
                    {
                        if (currentSop.FrameNo.Equals(sop.FrameNo))
                        {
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



        /// <summary>
        /// Counts Downloaded entries on the thread pool. For example, 3 of 10 shows "Loading 3 of
        /// 10 images", and the label clears once all are done. It then draws the current frame if
        /// that frame has arrived.
        /// </summary>
        public void UpdateDownloadedImageNumber()
        {
            Task.Run(() =>
            {
                var downloadedImagesNumber = 0;
                if (_sopDownloads != null && _sopDownloads.Count() > 0)
                {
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

                if (_sopDownloads[_currentImageIndex].State == ImageDownloadState.Downloaded)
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


        /// <summary>
        /// Merges the caller's data with the user and study identifiers and sends them to App
        /// Center. A caller key that repeats User or Study makes Add throw, and the catch drops
        /// that report, so logging never throws to its caller.
        /// </summary>
        void LogError(Exception ex, Dictionary<string, string> data)
        {
            try
            {
                var errorData = new Dictionary<string, string>
                {
                   { "User", RaltaBex.CurrentUser?.Id.ToString() },
                   { "Study", _study?.GUID.ToString() }
                };

                data.ToList().ForEach(x => errorData.Add(x.Key, x.Value));

                Crashes.TrackError(ex, errorData);
            }
            catch (Exception) { }
        }
    }
}
