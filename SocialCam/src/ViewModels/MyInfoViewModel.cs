using System;
using System.Collections.Generic;
using SocialCam.Models;
using XamarinMapExt;
using XamarinMapExt.Models;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// A one-to-one chat with a user, and that user as a near-by friend or map pin. Its Id is the
    /// user's FullPhone. Stored locally as {MyInfo, ENB, LAT}, the form DataLoader reads.
    /// </summary>
    public class MyInfoViewModel : ChatViewModel
    {
        private bool isLocBroadcasting;
        private MyCustomPin myPin;

        /// <summary>
        /// Raised with the user's new location and pin by UpdateLocation.
        /// </summary>
        public event OnLocationChangedHandled MyLocationChanged;

        public MyInfoViewModel(MyInfo myInfo)
        {
            MyInfo = myInfo;
        }

        /// <summary>
        /// A user the hub announced: online. The persisted locationManager is not read: Distance
        /// measures from this phone's current position.
        /// </summary>
        public MyInfoViewModel(MapPersist locationManager, MyInfo user) : this(user)
        {
            IsOnline = true;
        }

        public MyInfo MyInfo { get; private set; }

        #region IChat
        public override string Id { get { return MyInfo.FullPhone; } }

        public override string Title { get { return MyName; } }

        public override string ProfilePicStr { get { return MyInfo.ProfilePicStr; } }

        public override ItemType Type { get { return ItemType.User; } }

        /// <summary>
        /// Locally the chat with its user's MyInfo; for the server the MyInfo alone.
        /// </summary>
        public override object SerializeObject(bool forServer = false)
        {
            if (forServer)
                return MyInfo;
            return new { MyInfo = MyInfo, ENB = IsEnabled, LAT = LastOnline };
        }
        #endregion

        #region User
        public string MyName { get { return MyInfo.MyContact?.FullName; } }

        public string MyPhoneNo { get { return Id; } }

        public string ProfilePicUrl { get { return ProfilePicStr; } }

        public string MyConnectionId { get { return MyInfo.MyConnectionId; } }

        public List<string> InGroups { get { return MyInfo.InGroups; } }

        public DateTime LastOnline { get; set; }

        public bool IsYou(string fullPhone)
        {
            return MyInfo.FullPhone == fullPhone;
        }

        public void AddNewGroup(string groupId)
        {
            if (!InGroups.Contains(groupId))
                InGroups.Add(groupId);
        }

        public bool IsRemoteControlOn
        {
            get { return MyInfo.IsRemoteControlOn; }
            set { MyInfo.IsRemoteControlOn = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The chat's single status line: the last delivery state of a sent message.
        /// </summary>
        public StatusMsgViewModel MsgStatus { get; set; }

        /// <summary>
        /// Shows the receipt ("Delivered", "Seen") for message messageId of this chat as its status
        /// line, in place of the previous one; a receipt for a message no longer here is dropped.
        /// </summary>
        public void UpdateMessageStatus(string messageId, string status)
        {
            if (GetThisActivity(messageId) == null)
                return;
            if (MsgStatus != null)
                Activities.Remove(MsgStatus);
            MsgStatus = new StatusMsgViewModel { SenderID = Id, Message = status, BelongsTo = this };
            Activities.Add(MsgStatus);
            ActivitPersist();
        }
        #endregion

        #region Location
        public bool IsLocBroadcasting
        {
            get { return isLocBroadcasting; }
            set { isLocBroadcasting = value; RaisePropertyChanged(); }
        }

        public GpsLocation MyLocation { get { return MyInfo.MyLocation; } }

        public MyCustomPin MyPin
        {
            get { return myPin; }
            set { myPin = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// How far the user is from this phone's current position, such as "1.2 km"; empty while
        /// either location is unknown.
        /// </summary>
        public string Distance
        {
            get
            {
                var me = MainViewModel.MyInfo?.MyLocation;
                var you = MyLocation;
                if (me == null || you == null)
                    return "";
                // Haversine on a 6371 km earth.
                double rad = Math.PI / 180;
                double dLat = (you.Latitude - me.Latitude) * rad, dLon = (you.Longitude - me.Longitude) * rad;
                double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(me.Latitude * rad) * Math.Cos(you.Latitude * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
                return string.Format("{0:0.0} km", 2 * 6371 * Math.Asin(Math.Sqrt(a)));
            }
        }

        public void UpdateLocation(GpsLocation location)
        {
            MyInfo.UpdateLocation(location);
            RaisePropertyChanged("MyLocation");
            RaisePropertyChanged("Distance");
            MyLocationChanged?.Invoke(location, MyPin);
        }
        #endregion
    }
}
