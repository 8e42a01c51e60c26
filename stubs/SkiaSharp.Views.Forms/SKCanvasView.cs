// Stand-in for the SkiaSharp.Views.Forms package: SKCanvasView, a view that paints through
// SkiaSharp into a surface of its size and keeps the last picture painted, so the device can show
// or save it.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        private readonly object paintGate = new object();
        private SKImage lastImage;

        /// <summary>The surface size used while the view has not been laid out.</summary>
        public static SKSizeI DefaultSize { get; set; } = new SKSizeI(400, 400);

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>The size in pixels of the surface last painted (one pixel per unit here).</summary>
        public SKSize CanvasSize { get; private set; }

        /// <summary>Paints the view again: a new surface of its size, handed to PaintSurface.</summary>
        public void InvalidateSurface()
        {
            lock (paintGate)
            {
                var size = Width > 0 && Height > 0 ? new SKSizeI((int)Math.Ceiling(Width), (int)Math.Ceiling(Height)) : DefaultSize;
                var info = new SKImageInfo(size.Width, size.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                using (var surface = SKSurface.Create(info))
                {
                    CanvasSize = new SKSize(size.Width, size.Height);
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                    surface.Canvas.Flush();
                    lastImage = surface.Snapshot();
                }
            }
        }

        /// <summary>What the view shows: the picture last painted (painted now if it never was).</summary>
        public SKImage Snapshot()
        {
            lock (paintGate)
            {
                if (lastImage == null) InvalidateSurface();
                return lastImage;
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0) InvalidateSurface();
        }
    }
}
