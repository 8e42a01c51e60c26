/*
 * Shows a bitmap on a SkiaSharp canvas and lets the user draw red freehand strokes over it, one
 * stroke per finger, then passes the combined picture to a share call. Touch events build SKPaths
 * keyed by touch id, and every change invalidates the canvas. The paint handler then redraws the
 * bitmap and all strokes, and snapshots the surface into modifiedImage. The Done button shares
 * that snapshot, so it shows the last paint pass and is null if no pass has run yet.
 */
using ElvaDex.Mobile.Patient.Cores.Extensions;
using ElvaDex.Mobile.Patient.Cores.Touch;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageEditPage : ContentPage
    {

        Series series;
        ImageSource image;
        SKImage sopImage;
        SKImage modifiedImage;
        SKBitmap _bitmap;
        /// <summary>
        /// Strokes still being drawn, keyed by touch id so that fingers drawing at the same time
        /// each get their own path.
        /// </summary>
        readonly Dictionary<long, SKPath> inProgressPaths = new Dictionary<long, SKPath>();
        readonly List<SKPath> completedPaths = new List<SKPath>();
        /// <summary>
        /// Set only here, so the bitmap is drawn with the identity transform.
        /// </summary>
        SKMatrix _m = SKMatrix.MakeIdentity();
        /// <summary>
        /// Paint for every stroke, a 6-pixel round red line. Strokes are drawn under the identity
        /// matrix, so the width is in canvas pixels.
        /// </summary>
        readonly SKPaint paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.Red,
            StrokeWidth = 6,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        public ImageEditPage()
        {
            InitializeComponent();
            Title = ImageEditPageResources.PageTitle;
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private async void DoneButton_Clicked(object sender, EventArgs e)
        {
            await ShareImage();
        }

        public ImageEditPage(Series series, SKImage skImage) : this()
        {
            this.series = series;
            // Bitmap that each paint pass draws under the strokes.
            this._bitmap = SKBitmap.FromImage(skImage);
            var task = DependencyService.Get<ISystemService>();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        private async Task ShareImage()
        {
            try
            {
                await Cores.RaltaBex.ShareImage(modifiedImage, Navigation);
            }
            catch (Exception ex)
            {
                // Any failure from the share call shows an alert instead of escaping the async
                // void click handler.
                await DisplayAlert("",
                    AlertMessages.UnableToShareImage,
                    ButtonTexts.Ok);
            }
        }

        void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // A press for an id that is already tracked is ignored, so its stroke is not
                    // restarted.
                    if (!inProgressPaths.ContainsKey(args.Id))
                    {
                        SKPath path = new SKPath();
                        path.MoveTo(ConvertToPixel(args.Location));
                        inProgressPaths.Add(args.Id, path);
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Moved:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        inProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Released:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        // On release the stroke moves to completedPaths and is kept. A cancel
                        // below drops it without keeping it.
                        completedPaths.Add(inProgressPaths[args.Id]);
                        inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Cancelled:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;
            }
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;

            canvas.Clear();
            // The bitmap alone is drawn under _m. The matrix is reset afterwards so strokes,
            // already in canvas pixels, are not transformed.
            canvas.SetMatrix(this._m);

            using (SKPaint paint = new SKPaint())
            {
                // Target rectangle from the bitmap size and the full surface size in pixels.
                var rect = new SKSize(_bitmap.Width, _bitmap.Height).GetAspectRectangle(SKRect.Create(args.Info.Width, args.Info.Height));

                canvas.DrawBitmap(_bitmap, rect, paint);
            }

            canvas.SetMatrix(SKMatrix.MakeIdentity());

            foreach (SKPath path in completedPaths)
            {
                canvas.DrawPath(path, this.paint);
            }

            foreach (SKPath path in inProgressPaths.Values)
            {
                canvas.DrawPath(path, this.paint);
            }

            // The previous snapshot is disposed before it is replaced, so only one is held at a
            // time.
            modifiedImage?.Dispose();
            modifiedImage = args.Surface.Snapshot();
        }

        SKPoint ConvertToPixel(Point pt)
        {
            // Scales view units to canvas pixels. With a canvas 1080 pixels wide, a view 360 units
            // wide and a touch at X=100, the result is 1080*100/360 = 300 pixels.
            return new SKPoint((float)(this.canvasView.CanvasSize.Width * pt.X / canvasView.Width),
                               (float)(this.canvasView.CanvasSize.Height * pt.Y / canvasView.Height));
        }
    }
}
