// Stand-in for Mono.Android's Android.Graphics: bitmaps and their codecs, matrices, rectangles, canvases, colours
// and the surface texture that the camera streams to. SkiaSharp does the decoding, scaling, drawing and encoding.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat
        {
            Jpeg,
            Png
        }

        public enum Config
        {
            Argb8888
        }

        internal readonly SKBitmap Pixels;

        internal Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
        }

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("width and height must be > 0");
            return new Bitmap(new SKBitmap(width, height));
        }

        /// <summary>
        /// The part (x, y, width, height) of source, transformed by m into a bitmap that just holds the result.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var bounds = m.Values.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
            using (var canvas = new SKCanvas(result))
            using (var image = SKImage.FromBitmap(source.Pixels))
            {
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.Concat(m.Values);
                canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height),
                    filter ? new SKSamplingOptions(SKFilterMode.Linear) : SKSamplingOptions.Default, null);
            }
            return new Bitmap(result);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var data = Pixels.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
                data.SaveTo(stream);
            // This always reports true, where Android returns false when the bitmap cannot be
            // encoded. A quality outside 0 to 100 is not rejected here, while Android throws.
            return true;
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));

        public void Recycle()
        {
            Pixels.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // This frees the pixels at once, as Recycle does. In Mono.Android, Dispose drops only
            // the managed peer and leaves the Java bitmap to the Java collector.
            Pixels.Dispose();
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }

            public int InSampleSize { get; set; }

            public int OutWidth { get; set; }

            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => Decode(data, offset, length, null);

        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length, Options opts) => Task.Run(() => Decode(data, offset, length, opts));

        /// <summary>
        /// Null for data that is no image, and when only the bounds are asked for (they go to opts.Out*). An
        /// InSampleSize above 1 decodes 1/InSampleSize of each side.
        /// </summary>
        static Bitmap Decode(byte[] data, int offset, int length, Options opts)
        {
            using (var codec = SKCodec.Create(SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length))))
            {
                // Data that is no image leaves opts as it was, while Android sets OutWidth and
                // OutHeight to -1.
                if (codec == null)
                    return null;
                if (opts != null && opts.InJustDecodeBounds)
                {
                    opts.OutWidth = codec.Info.Width;
                    opts.OutHeight = codec.Info.Height;
                    return null;
                }
                var pixels = SKBitmap.Decode(codec);
                // Any sample above 1 is used as given, so 3 makes a third of each side; Android
                // rounds InSampleSize down to a power of 2, which would give half.
                var sample = Math.Max(1, opts?.InSampleSize ?? 1);
                if (sample > 1)
                {
                    var sampled = pixels.Resize(new SKImageInfo(Math.Max(1, pixels.Width / sample), Math.Max(1, pixels.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
                    pixels.Dispose();
                    pixels = sampled;
                }
                if (opts != null)
                {
                    opts.OutWidth = pixels.Width;
                    opts.OutHeight = pixels.Height;
                }
                return new Bitmap(pixels);
            }
        }
    }

    public class Matrix : Java.Lang.Object
    {
        public enum ScaleToFit
        {
            Fill
        }

        internal SKMatrix Values = SKMatrix.Identity;

        public bool MapRect(RectF rect)
        {
            var mapped = Values.MapRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
            rect.Left = mapped.Left;
            rect.Top = mapped.Top;
            rect.Right = mapped.Right;
            rect.Bottom = mapped.Bottom;
            // A 90-degree rotation gives false here because it sets the skew entries, while
            // Android reports true for any matrix that maps rectangles to rectangles.
            return Values.SkewX == 0 && Values.SkewY == 0;
        }

        public bool SetRectToRect(RectF src, RectF dst, ScaleToFit stf)
        {
            // An empty src divides by zero here, while Android returns false and resets the matrix
            // to identity.
            var sx = (dst.Right - dst.Left) / (src.Right - src.Left);
            var sy = (dst.Bottom - dst.Top) / (src.Bottom - src.Top);
            Values = SKMatrix.CreateScaleTranslation(sx, sy, dst.Left - src.Left * sx, dst.Top - src.Top * sy);
            return true;
        }

        public bool PostScale(float sx, float sy, float px, float py) => Post(SKMatrix.CreateScale(sx, sy, px, py));

        public bool PostRotate(float degrees, float px, float py) => Post(SKMatrix.CreateRotationDegrees(degrees, px, py));

        public bool PostRotate(float degrees) => Post(SKMatrix.CreateRotationDegrees(degrees));

        bool Post(SKMatrix other)
        {
            Values = Values.PostConcat(other);
            return true;
        }
    }

    public class Rect : Java.Lang.Object
    {
        readonly int left, top, right, bottom;

        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }

        public int CenterX() => (left + right) >> 1;

        public int CenterY() => (top + bottom) >> 1;

        public override string ToString() => "Rect(" + left + ", " + top + " - " + right + ", " + bottom + ")";
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }

        public float CenterX() => (Left + Right) / 2;

        public float CenterY() => (Top + Bottom) / 2;

        public void Offset(float dx, float dy)
        {
            Left += dx;
            Right += dx;
            Top += dy;
            Bottom += dy;
        }
    }

    /// <summary>
    /// The buffer a camera streams its frames to; the frame is made when it is looked at.
    /// </summary>
    public class SurfaceTexture : Java.Lang.Object
    {
        int width, height;
        SKBitmap last;
        internal Func<int, int, SKBitmap> Producer;

        internal SurfaceTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public void SetDefaultBufferSize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        internal Bitmap Frame()
        {
            lock (this)
            {
                var producer = Producer;
                if (producer != null)
                {
                    last?.Dispose();
                    last = producer(width, height);
                }
                return last == null ? null : new Bitmap(last.Copy());
            }
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas canvas;

        public Canvas(Bitmap bitmap)
        {
            canvas = new SKCanvas(bitmap.Pixels);
        }

        internal void DrawBitmap(Bitmap bitmap, int left, int top, int width, int height)
        {
            if (bitmap != null)
                canvas.DrawBitmap(bitmap.Pixels, new SKRect(left, top, left + width, top + height));
        }

        protected override void Dispose(bool disposing)
        {
            canvas.Dispose();
        }
    }

    public struct Color
    {
        readonly int argb;

        Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Red => new Color(unchecked((int)0xFFFF0000));

        internal static Color FromArgb(int a, int r, int g, int b) => new Color(a << 24 | r << 16 | g << 8 | b);

        public float GetHue()
        {
            ((SKColor)(uint)argb).ToHsv(out var hue, out _, out _);
            return hue;
        }

        public static implicit operator int(Color color) => color.argb;
    }

    /// <summary>
    /// Named in an alias by the map renderer, which uses no member of it.
    /// </summary>
    public class Point : Java.Lang.Object
    {
    }
}
