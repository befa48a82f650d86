// Stand-in for the XLabs (Xamarin.Forms.Labs) geolocator, which no registry here serves: the position
// that SocialCam awaits. The platform (the Android stand-in) implements IGeolocator.
using System.Threading.Tasks;

namespace Xamarin.Forms.Labs.Services.Geolocation
{
    public interface IGeolocator
    {
        /// <summary>
        /// The device's position, waiting at most timeout milliseconds for it.
        /// </summary>
        Task<Position> GetPositionAsync(int timeout);
    }

    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>
        /// In metres.
        /// </summary>
        public double Accuracy { get; set; }
    }
}
