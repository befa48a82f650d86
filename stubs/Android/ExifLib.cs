// Stand-in for ExifLib (not served here): the EXIF orientation of a JPEG, which MetadataExtractor reads.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    /// <summary>
    /// The values of the EXIF orientation tag.
    /// </summary>
    public enum ExifOrientation : ushort
    {
        Undefined = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3,
        BottomLeft = 4,
        LeftTop = 5,
        RightTop = 6,
        RightBottom = 7,
        LeftBottom = 8
    }

    public class JpegInfo
    {
        public ExifOrientation Orientation;
    }

    public static class ExifReader
    {
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var ifd0 = JpegMetadataReader.ReadMetadata(stream).OfType<ExifIfd0Directory>().FirstOrDefault();
            return new JpegInfo { Orientation = ifd0 != null && ifd0.TryGetUInt16(ExifDirectoryBase.TagOrientation, out var orientation) ? (ExifOrientation)orientation : ExifOrientation.Undefined };
        }
    }
}
