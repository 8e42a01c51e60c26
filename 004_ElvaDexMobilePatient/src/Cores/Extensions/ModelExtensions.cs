/*
 * SkiaSharp rectangle helpers: the midpoint of a rectangle, and the largest rectangle that keeps
 * an image's aspect ratio and fits centered inside another rectangle.
 */
using SkiaSharp;

namespace ElvaDex.Mobile.Patient.Cores.Extensions {
    public static class ModelExtensions {
        public static float GetMidX(this SKRect rect) {
            return rect.Left + rect.Width / 2;
        }

        public static float GetMidY(this SKRect rect) {
            return rect.Top + rect.Height / 2;
        }

        public static SKRect GetAspectRectangle(this SKSize imgSize, SKRect fullRect) {
            var newImgSize = imgSize;            
            var imgAspectRatio = imgSize.Width / imgSize.Height;
            // Example: a 400×200 image (ratio 2) in a 300×300 area fails this test, so width
            // becomes 300, height 150, and the result starts at x = 0, y = 75. A zero image height
            // makes the ratio infinite or NaN.
            if (fullRect.Width / fullRect.Height > imgAspectRatio)
            {
                newImgSize.Height = fullRect.Height;
                newImgSize.Width = (newImgSize.Height * imgAspectRatio);
            }
            else
            {
                newImgSize.Width = fullRect.Width;
                newImgSize.Height = newImgSize.Width / imgAspectRatio;
            }

            float x = fullRect.GetMidX() - newImgSize.Width / 2;
            float y = fullRect.GetMidY() - newImgSize.Height / 2;

            return SKRect.Create(new SKPoint(x, y), newImgSize);
        }
    }
}
