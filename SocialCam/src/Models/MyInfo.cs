using System.Collections.Generic;
using Xamarin.Forms;
using XamarinMapExt.Models;

namespace SocialCam.Models
{
    /// <summary>
    /// A user as the hub knows it: the owner of this phone (MainViewModel.MyInfo) or a peer whose
    /// MyInfo JSON arrived with helloGroup / hiFriend. Name, phone and picture live in MyContact.
    /// </summary>
    public class MyInfo
    {
        public SocialContact MyContact { get; set; }

        public string FullPhone { get { return MyContact?.FullPhone; } }

        public string FirstName { get { return MyContact?.FirstName; } }

        public string ProfilePicStr { get { return MyContact?.ProfilePicStr; } }

        public string DeviceTitle { get { return MyDeviceInfo?.GetDeviceTitle; } }

        /// <summary>
        /// The hub connection of this user; changes on every reconnect.
        /// </summary>
        public string MyConnectionId { get; set; }

        /// <summary>
        /// Ids of the hub groups this user is in.
        /// </summary>
        public List<string> InGroups { get; set; } = new List<string>();

        public bool IsRemoteControlOn { get; set; }

        public GpsLocation MyLocation { get; set; }

        public DeviceInfo MyDeviceInfo { get; set; }

        public void UpdateName(string firstName, string lastName)
        {
            MyContact.FirstName = firstName;
            MyContact.LastName = lastName;
        }

        public void UpdateProfiePic(string url)
        {
            MyContact.ProfilePicStr = url;
        }

        public void UpdateLocation(GpsLocation location)
        {
            MyLocation = location;
        }
    }

    /// <summary>
    /// The kind of device a user runs on; its title goes to the hub in the "DeviceType" header and
    /// into the broadcast group id.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string platform, TargetIdiom idiom)
        {
            Platform = platform;
            Idiom = idiom;
        }

        public string Platform { get; }

        public TargetIdiom Idiom { get; }

        /// <summary>
        /// Such as "Android-Phone".
        /// </summary>
        public string GetDeviceTitle { get { return string.Format("{0}-{1}", Platform, Idiom); } }
    }
}
