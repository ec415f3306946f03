/*
 * Draws a bitmap into a destination rectangle by a stretch mode and two alignments. DrawBitmap
 * turns the mode into a scale factor, CalculateDisplayRect places the scaled size inside dest, and
 * the draw is clipped to dest so any overhang stays hidden.
 */
using SkiaSharp;

namespace ObroTia.Views
{
    /// <summary>
    /// Draws a bitmap into a rectangle with a BitmapStretch and BitmapAlignment
    /// (PhotoCroppingPage, PhotoCropperCanvasView).
    /// </summary>
    public static class SKCanvasExtensions
    {
        public static void DrawBitmap(this SKCanvas canvas, SKBitmap bitmap, SKRect dest, BitmapStretch stretch,
                                      BitmapAlignment horizontal = BitmapAlignment.Center,
                                      BitmapAlignment vertical = BitmapAlignment.Center,
                                      SKPaint paint = null)
        {
            if (stretch == BitmapStretch.Fill)
            {
                canvas.DrawBitmap(bitmap, dest, paint);
                return;
            }

            float scale = 1;
            if (stretch == BitmapStretch.Uniform)
            {
                // Uniform takes the smaller ratio so the whole bitmap fits: a 400x100 bitmap in a
                // 200x100 dest gets min(0.5, 1) = 0.5 and is drawn 200x50.
                scale = System.Math.Min(dest.Width / bitmap.Width, dest.Height / bitmap.Height);
            }
            else if (stretch == BitmapStretch.UniformToFill)
            {
                // UniformToFill takes the larger ratio so dest is covered: the same case gives
                // max(0.5, 1) = 1, so it is drawn 400x100 and the clip cuts it to 200 wide.
                scale = System.Math.Max(dest.Width / bitmap.Width, dest.Height / bitmap.Height);
            }

            SKRect display = CalculateDisplayRect(dest, scale * bitmap.Width, scale * bitmap.Height, horizontal, vertical);

            // None and UniformToFill may reach past dest: only dest is painted.
            canvas.Save();
            canvas.ClipRect(dest);
            canvas.DrawBitmap(bitmap, display, paint);
            canvas.Restore();
        }

        /// <summary>
        /// A width x height rectangle placed inside dest by the two alignments.
        /// </summary>
        public static SKRect CalculateDisplayRect(SKRect dest, float width, float height,
                                                  BitmapAlignment horizontal, BitmapAlignment vertical)
        {
            float x = dest.Left;
            float y = dest.Top;

            // Any alignment other than Center and End keeps the left edge. Center with a wider
            // bitmap gives a negative offset, so 400 wide in 200 shifts x by -100 and splits the
            // overhang evenly.
            if (horizontal == BitmapAlignment.Center)
                x += (dest.Width - width) / 2;
            else if (horizontal == BitmapAlignment.End)
                x += dest.Width - width;

            if (vertical == BitmapAlignment.Center)
                y += (dest.Height - height) / 2;
            else if (vertical == BitmapAlignment.End)
                y += dest.Height - height;

            return new SKRect(x, y, x + width, y + height);
        }
    }
}
