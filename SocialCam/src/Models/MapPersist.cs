using XamarinMapExt.Models;

namespace SocialCam.Models
{
    /// <summary>
    /// Map state kept in the local setting "LocPersist": zoom, near-by radius, the last known
    /// location and whether a broadcast was on.
    /// </summary>
    public class MapPersist
    {
        public double Zoom { get; set; }

        public double Radius { get; set; }

        public GpsLocation Location { get; set; }

        public bool IsBroadcasting { get; set; }
    }
}
