// Stand-in for the XLabs (Xamarin.Forms.Labs) geolocator, which no registry here serves: the position
// that SocialCam awaits, and whether it can be had. The platform (the Android stand-in) implements IGeolocator.
using System.Threading.Tasks;

namespace Xamarin.Forms.Labs.Services.Geolocation
{
    public interface IGeolocator
    {
        /// <summary>
        /// The device's position, waiting at most timeout milliseconds for it.
        /// </summary>
        Task<Position> GetPositionAsync(int timeout);

        /// <summary>
        /// Whether a location provider is there for the app to use.
        /// </summary>
        bool IsGeolocationAvailable { get; }

        /// <summary>
        /// Whether the location of the device is switched on.
        /// </summary>
        bool IsGeolocationEnabled { get; }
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
