// Stand-in for SkiaSharp.Views.Forms (a Xamarin.Forms view that SkiaSharp paints into). InvalidateSurface()
// paints at once into a real raster SKSurface of the view's size (1 unit = 1 pixel; 300x300 before layout)
// through OnPaintSurface / PaintSurface. The view also paints when it is put on a page and when it is resized.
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
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>Size in pixels of the last surface painted.</summary>
        public SKSize CanvasSize { get; private set; }

        public void InvalidateSurface()
        {
            int w = Width > 0 ? (int)Math.Ceiling(Width) : 300;
            int h = Height > 0 ? (int)Math.Ceiling(Height) : 300;
            var info = new SKImageInfo(w, h);
            CanvasSize = new SKSize(w, h);
            using (var surface = SKSurface.Create(info))
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
                InvalidateSurface();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }
    }
}
