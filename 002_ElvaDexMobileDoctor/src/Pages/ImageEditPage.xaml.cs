/*
 * Lets the user draw red freehand strokes over an image with touch and then share the marked-up
 * picture. Touch events keyed by pointer id build SKPaths in _inProgressPaths. A release moves the
 * path to _completedPaths and a cancel drops it, so several fingers can draw separate strokes at
 * once. Each change invalidates the canvas, whose paint handler redraws the bitmap and every path
 * from scratch. The handler then snapshots the surface into _modifiedImage, which the Done button
 * shares.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Extensions;
using ElvaDex.Mobile.Doctor.Cores.Touch;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace ElvaDex.Mobile.Doctor.Pages
{
    /// <summary>
    /// Draws red strokes over an image and shares the marked-up picture.
    /// </summary>
    public partial class ImageEditPage : ContentPage
    {
        private readonly Series _series;
        private readonly SKBitmap _bitmap;
        private SKImage _modifiedImage;
        /// <summary>
        /// Keyed by touch id so each finger owns one open stroke; entries live only between Pressed
        /// and Released or Cancelled.
        /// </summary>
        private readonly Dictionary<long, SKPath> _inProgressPaths = new Dictionary<long, SKPath>();
        private readonly List<SKPath> _completedPaths = new List<SKPath>();
        private readonly SKPaint _paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.Red,
            StrokeWidth = 6,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        public ImageEditPage(Series series, SKImage skImage)
        {
            InitializeComponent();
            Title = AlertMessages.MarkUpImage;
            _series = series;
            // The image is turned into a bitmap once here; every repaint draws this same bitmap.
            _bitmap = SKBitmap.FromImage(skImage);
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private async void DoneButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Closes this modal, then shares through the system share of ISystemService.
                await RaltaBex.ShareImage(_series, _modifiedImage, Navigation);
            }
            catch (Exception)
            {
                // Any exception from closing the page or sharing ends in this single alert, and
                // the page state is left as it was.
                await DisplayAlert("", AlertMessages.UnableToShareImage, ButtonTexts.Ok);
            }
        }

        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // A second Pressed for an id that is already drawing is ignored, which keeps
                    // its stroke and avoids Add throwing on a duplicate key.
                    if (!_inProgressPaths.ContainsKey(args.Id))
                    {
                        SKPath path = new SKPath();
                        path.MoveTo(ConvertToPixel(args.Location));
                        _inProgressPaths.Add(args.Id, path);
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Moved:
                    // Moves for an id with no open stroke, such as one whose press was missed, are
                    // ignored.
                    if (_inProgressPaths.ContainsKey(args.Id))
                    {
                        _inProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Released:
                    if (_inProgressPaths.ContainsKey(args.Id))
                    {
                        _completedPaths.Add(_inProgressPaths[args.Id]);
                        // Removed only after the path is copied to the completed list, so the
                        // finished stroke keeps being drawn.
                        _inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;

                case TouchActionType.Cancelled:
                    if (_inProgressPaths.ContainsKey(args.Id))
                    {
                        // A cancelled stroke is dropped entirely and never reaches the completed
                        // list.
                        _inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;
            }
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            // Clearing first is needed because every repaint rebuilds the whole picture from the
            // bitmap and the path lists.
            canvas.Clear();

            // The bitmap is fitted inside the surface keeping its aspect ratio.
            var rect = new SKSize(_bitmap.Width, _bitmap.Height).GetAspectRectangle(SKRect.Create(args.Info.Width, args.Info.Height));
            canvas.DrawBitmap(_bitmap, rect);

            foreach (SKPath path in _completedPaths)
            {
                canvas.DrawPath(path, _paint);
            }

            // Open strokes are drawn after the finished ones, so a stroke in progress appears on
            // top.
            foreach (SKPath path in _inProgressPaths.Values)
            {
                canvas.DrawPath(path, _paint);
            }

            // The shared picture is the last repaint; until the first paint it is null.
            _modifiedImage = args.Surface.Snapshot();
        }

        /// <summary>
        /// Example: a canvas 1080 pixels wide in a view 360 units wide maps a touch at x = 100 to
        /// 1080 × 100 / 360 = 300 pixels.
        /// </summary>
        private SKPoint ConvertToPixel(Point pt)
        {
            // Touch points arrive in view units but paths are drawn in surface pixels.
            return new SKPoint((float)(canvasView.CanvasSize.Width * pt.X / canvasView.Width),
                               (float)(canvasView.CanvasSize.Height * pt.Y / canvasView.Height));
        }
    }
}
