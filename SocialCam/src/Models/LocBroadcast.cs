using System.Collections.Generic;
using XamarinMapExt.Models;

namespace SocialCam.Models
{
    /// <summary>
    /// A location broadcast: sent to the hub to start or stop one ("InvokeLocBroadcast"), and
    /// received from it for other broadcasters ("invokeLocBroadcast", with BroadcastState).
    /// </summary>
    public class LocBroadcast
    {
        public enum EnumBroadcastState { Start, Stop }

        /// <summary>
        /// Phone id of the broadcaster.
        /// </summary>
        public string BroadcasterId { get; set; }

        /// <summary>
        /// Hub group of the viewers: "&lt;phone&gt;-0101-&lt;DeviceTitle&gt;".
        /// </summary>
        public string BroadcasterGrp { get; set; }

        public GpsLocation InitalLocation { get; set; }

        /// <summary>
        /// Phone ids of the contacts the location is shared with.
        /// </summary>
        public List<string> Subscriber { get; set; }

        public bool IsBroadCasting { get; set; }

        public DeviceInfo DeviceInfo { get; set; }

        public EnumBroadcastState BroadcastState { get; set; }
    }

    /// <summary>
    /// Hub notice about my own broadcast ("myBroadcastInfo"); for INFO_TYPE "VIEWER" Message holds
    /// the JSON array of the viewers' phone ids.
    /// </summary>
    public class LocCastInfo
    {
        public string INFO_TYPE { get; set; }

        public object Message { get; set; }
    }
}
