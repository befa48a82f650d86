// Stand-in for the XLabs (Xamarin.Forms.Labs) media services, which no registry here serves: the picture
// file and the picker that SocialCam calls. The platform (the Android stand-in) implements IMediaPicker.
using System;
using System.IO;
using System.Threading.Tasks;
using ExifLib;

namespace Xamarin.Forms.Labs.Services.Media
{
    public enum CameraDevice
    {
        Rear
    }

    public class CameraMediaStorageOptions
    {
        public CameraDevice DefaultCamera { get; set; }

        /// <summary>
        /// The longest side the picture may have, in pixels; null keeps its size.
        /// </summary>
        public int? MaxPixelDimension { get; set; }
    }

    public interface IMediaPicker
    {
        Task<MediaFile> TakePhotoAsync(CameraMediaStorageOptions options);

        Task<MediaFile> SelectPhotoAsync(CameraMediaStorageOptions options);
    }

    /// <summary>
    /// A picture file: its path, and a new stream over its bytes on each read of Source.
    /// </summary>
    public sealed class MediaFile : IDisposable
    {
        private readonly Func<Stream> streamGetter;
        private readonly Action<bool> dispose;
        private bool isDisposed;

        public MediaFile(string path, Func<Stream> streamGetter, Action<bool> dispose = null)
        {
            Path = path;
            this.streamGetter = streamGetter;
            this.dispose = dispose;
        }

        public string Path { get; }

        public Stream Source => streamGetter();

        /// <summary>
        /// The EXIF data of the picture, read from a new Source stream.
        /// </summary>
        public JpegInfo Exif
        {
            get
            {
                using (var stream = Source)
                {
                    return new JpegInfo(stream);
                }
            }
        }

        public void Dispose()
        {
            if (isDisposed)
                return;
            isDisposed = true;
            dispose?.Invoke(true);
        }
    }
}
