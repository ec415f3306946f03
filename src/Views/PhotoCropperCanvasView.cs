using System;
using System.Collections.Generic;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using TouchTracking;

namespace ObroTia.Views
{
    /// <summary>
    /// 头像裁剪：显示图片和一个固定宽高比的裁剪框。
    /// The crop rectangle is kept in bitmap pixels. A finger pressed near one of its corners resizes
    /// it (the opposite corner stays, the aspect ratio is kept); a finger pressed inside it moves it.
    /// The rectangle never leaves the bitmap. Touches come in through OnTouchEffectAction.
    /// </summary>
    public class PhotoCropperCanvasView : SKCanvasView
    {
        const float CornerTouchRadius = 50; // canvas pixels
        const float MinimumSize = 20;       // bitmap pixels

        readonly SKBitmap bitmap;
        readonly float aspectRatio;         // width / height
        SKRect cropRect;

        // bitmap -> canvas: canvas point = bitmap point * scale + offset (the Uniform fit of the last paint)
        float scale = 1;
        SKPoint offset;

        // finger id -> the dragged corner (0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left; -1 the
        // whole rectangle) and the finger's last point in bitmap pixels
        readonly Dictionary<long, (int Corner, SKPoint Last)> touches = new Dictionary<long, (int, SKPoint)>();

        public PhotoCropperCanvasView(SKBitmap bitmap, float aspectRatio)
        {
            this.bitmap = bitmap;
            this.aspectRatio = aspectRatio;

            // the largest centred rectangle of that aspect
            float width = bitmap.Width;
            float height = bitmap.Height;
            if (width / height > aspectRatio)
                width = height * aspectRatio;
            else
                height = width / aspectRatio;
            cropRect = SKRect.Create((bitmap.Width - width) / 2, (bitmap.Height - height) / 2, width, height);
        }

        /// <summary>
        /// The part of the bitmap inside the crop rectangle, as a new bitmap.
        /// </summary>
        public SKBitmap CroppedBitmap
        {
            get
            {
                SKRectI source = SKRectI.Round(cropRect);
                SKBitmap cropped = new SKBitmap(source.Width, source.Height);
                using (SKCanvas canvas = new SKCanvas(cropped))
                {
                    canvas.DrawBitmap(bitmap, source, new SKRect(0, 0, source.Width, source.Height));
                }
                return cropped;
            }
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);

            SKCanvas canvas = e.Surface.Canvas;
            SKRect dest = e.Info.Rect;
            canvas.Clear(SKColors.Gray);
            canvas.DrawBitmap(bitmap, dest, BitmapStretch.Uniform);

            scale = Math.Min(dest.Width / bitmap.Width, dest.Height / bitmap.Height);
            SKRect display = SKCanvasExtensions.CalculateDisplayRect(dest, scale * bitmap.Width, scale * bitmap.Height,
                                                                     BitmapAlignment.Center, BitmapAlignment.Center);
            offset = new SKPoint(display.Left, display.Top);

            SKRect shown = new SKRect(cropRect.Left * scale + offset.X, cropRect.Top * scale + offset.Y,
                                      cropRect.Right * scale + offset.X, cropRect.Bottom * scale + offset.Y);
            using (SKPaint paint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.White, StrokeWidth = 3, IsAntialias = true })
            {
                canvas.DrawRect(shown, paint);
            }
        }

        /// <summary>
        /// A touch on this view (the TouchActionEventHandler signature of TouchTracking).
        /// </summary>
        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            SKPoint point = ToBitmapPoint(args.Location);

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    int corner = FindCorner(point);
                    if (corner >= 0 || cropRect.Contains(point))
                    {
                        touches[args.Id] = (corner, point);
                    }
                    break;

                case TouchActionType.Moved:
                    if (args.IsInContact && touches.TryGetValue(args.Id, out var touch))
                    {
                        if (touch.Corner < 0)
                            MoveRect(point.X - touch.Last.X, point.Y - touch.Last.Y);
                        else
                            ResizeRect(touch.Corner, point);
                        touches[args.Id] = (touch.Corner, point);
                        InvalidateSurface();
                    }
                    break;

                case TouchActionType.Released:
                case TouchActionType.Cancelled:
                    touches.Remove(args.Id);
                    break;
            }
        }

        // view units -> canvas pixels -> bitmap pixels
        SKPoint ToBitmapPoint(Xamarin.Forms.Point location)
        {
            float pixelsPerUnit = (Width > 0 && CanvasSize.Width > 0) ? (float)(CanvasSize.Width / Width) : 1;
            return new SKPoint(((float)location.X * pixelsPerUnit - offset.X) / scale,
                               ((float)location.Y * pixelsPerUnit - offset.Y) / scale);
        }

        SKPoint[] Corners()
        {
            return new SKPoint[]
            {
                new SKPoint(cropRect.Left, cropRect.Top),
                new SKPoint(cropRect.Right, cropRect.Top),
                new SKPoint(cropRect.Right, cropRect.Bottom),
                new SKPoint(cropRect.Left, cropRect.Bottom)
            };
        }

        // the corner nearest to point within the touch radius, or -1
        int FindCorner(SKPoint point)
        {
            float radius = CornerTouchRadius / scale;
            int found = -1;
            SKPoint[] corners = Corners();
            for (int i = 0; i < corners.Length; i++)
            {
                float distance = SKPoint.Distance(point, corners[i]);
                if (distance < radius)
                {
                    radius = distance;
                    found = i;
                }
            }
            return found;
        }

        void MoveRect(float dx, float dy)
        {
            dx = Math.Max(-cropRect.Left, Math.Min(dx, bitmap.Width - cropRect.Right));
            dy = Math.Max(-cropRect.Top, Math.Min(dy, bitmap.Height - cropRect.Bottom));
            cropRect.Offset(dx, dy);
        }

        void ResizeRect(int corner, SKPoint point)
        {
            SKPoint fixedCorner = Corners()[(corner + 2) % 4];
            float dirX = (corner == 1 || corner == 2) ? 1 : -1; // the right side moves
            float dirY = (corner == 2 || corner == 3) ? 1 : -1; // the bottom side moves

            float width = Math.Max(dirX * (point.X - fixedCorner.X), dirY * (point.Y - fixedCorner.Y) * aspectRatio);
            float roomX = dirX > 0 ? bitmap.Width - fixedCorner.X : fixedCorner.X;
            float roomY = dirY > 0 ? bitmap.Height - fixedCorner.Y : fixedCorner.Y;
            width = Math.Min(Math.Max(width, MinimumSize), Math.Min(roomX, roomY * aspectRatio));
            float height = width / aspectRatio;

            float left = dirX > 0 ? fixedCorner.X : fixedCorner.X - width;
            float top = dirY > 0 ? fixedCorner.Y : fixedCorner.Y - height;
            cropRect = SKRect.Create(left, top, width, height);
        }
    }
}
