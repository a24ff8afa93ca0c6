// Stand-in for ZXing.Net.Mobile: the camera asks on the console for an image file and decodes its code with ZXing.Net
// (the image read into luminance with SkiaSharp).
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
    }

    public class MobileBarcodeScanner
    {
        public string TopText { get; set; }

        public string BottomText { get; set; }

        // Keeps "scanning" (asking for files) until a code is read or the prompt is cancelled / left empty.
        public async Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            string message = string.Join(" ", new[] { TopText, BottomText }) .Trim();
            while (true)
            {
                string path = await Xamarin.Forms.ConsoleScreen.PromptAsync("Camera", (message + " (path of an image file)").Trim());
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                path = path.Trim().Trim('"');
                if (path.StartsWith("~/"))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Substring(2));
                }
                Result result = null;
                try
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        result = QrImage.DecodeResult(stream);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Xamarin.Forms.ConsoleScreen.Print("Camera: cannot read " + path + ": " + ex.Message);
                    continue;
                }
                if (result != null)
                {
                    return result;
                }
                Xamarin.Forms.ConsoleScreen.Print("Camera: no code found in " + path);
            }
        }
    }

    // Reads an image (PNG, JPEG, ...) with SkiaSharp and decodes its barcode with ZXing.Net.
    internal static class QrImage
    {
        // The console renderer shows an image from a stream as its QR content.
        internal static void Install()
        {
            Xamarin.Forms.ConsoleScreen.ImageDecoder = Decode;
        }

        internal static string Decode(Stream stream)
        {
            try
            {
                return DecodeResult(stream)?.Text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static Result DecodeResult(Stream stream)
        {
            using (SKBitmap bitmap = SKBitmap.Decode(stream))
            {
                if (bitmap == null)
                {
                    return null;
                }
                int width = bitmap.Width;
                int height = bitmap.Height;
                var rgb = new byte[width * height * 3];
                SKColor[] pixels = bitmap.Pixels;
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Composite onto white, so transparent backgrounds read as paper.
                    SKColor c = pixels[i];
                    int a = c.Alpha;
                    rgb[i * 3] = (byte)((c.Red * a + 255 * (255 - a)) / 255);
                    rgb[i * 3 + 1] = (byte)((c.Green * a + 255 * (255 - a)) / 255);
                    rgb[i * 3 + 2] = (byte)((c.Blue * a + 255 * (255 - a)) / 255);
                }
                var source = new RGBLuminanceSource(rgb, width, height, RGBLuminanceSource.BitmapFormat.RGB24);
                var reader = new BarcodeReaderGeneric { AutoRotate = true };
                reader.Options.TryHarder = true;
                return reader.Decode(source);
            }
        }
    }
}
