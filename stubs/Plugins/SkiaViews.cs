// Stand-in for SkiaSharp.Views.Forms: SKCanvasView draws with real SkiaSharp on a raster surface; the console
// screen shows the colour at the centre of what it drew.
using System;
using SkiaSharp;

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

    public class SKCanvasView : Xamarin.Forms.View
    {
        private string description;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// Only clears the cached result; unlike SkiaSharp, no repaint is scheduled, and
        /// PaintSurface runs when the console next describes the view.
        /// </summary>
        public void InvalidateSurface()
        {
            description = null;
            Xamarin.Forms.ConsoleScreen.Changed();
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        // Draws (first time and after InvalidateSurface) and names the colour at the centre.
        public override string DescribeForConsole()
        {
            return description ??= Draw();
        }

        private string Draw()
        {
            // The size comes from WidthRequest and HeightRequest, 100 when unset, and not from the
            // laid-out size or screen density as on a device.
            int width = WidthRequest > 0 ? (int)WidthRequest : 100;
            int height = HeightRequest > 0 ? (int)HeightRequest : 100;
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var bitmap = new SKBitmap(info))
            {
                bitmap.Erase(SKColors.Transparent);
                using (SKSurface surface = SKSurface.Create(info, bitmap.GetPixels(), bitmap.RowBytes))
                {
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                    surface.Canvas.Flush();
                }
                return NameOf(bitmap.GetPixel(width / 2, height / 2));
            }
        }

        private static string NameOf(SKColor c)
        {
            if (c.Alpha == 0)
            {
                return "transparent";
            }
            string hex = $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
            switch (hex)
            {
                case "#FF0000": return "red";
                case "#008000": return "green";
                case "#00FF00": return "lime";
                case "#FFFF00": return "yellow";
                case "#0000FF": return "blue";
                case "#FFA500": return "orange";
                case "#808080": return "gray";
                case "#000000": return "black";
                case "#FFFFFF": return "white";
                default: return hex;
            }
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Xamarin.Forms.Color color)
        {
            return new SKColor((byte)Math.Round(color.R * 255), (byte)Math.Round(color.G * 255), (byte)Math.Round(color.B * 255), (byte)Math.Round(color.A * 255));
        }
    }
}
