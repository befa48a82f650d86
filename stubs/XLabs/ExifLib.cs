// Stand-in for ExifLib, the EXIF reader behind XLabs MediaFile.Exif, which no registry here serves: the
// orientation that SocialCam reads, taken from the picture by MetadataExtractor.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    /// <summary>
    /// The raw EXIF orientation value (1 to 8; 0 when the picture has none).
    /// </summary>
    public enum ExifOrientation
    {
    }

    public class JpegInfo
    {
        public ExifOrientation Orientation;

        public JpegInfo(Stream stream)
        {
            var ifd0 = ImageMetadataReader.ReadMetadata(stream).OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 != null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var orientation))
                Orientation = (ExifOrientation)orientation;
        }
    }
}
