using System;
using Newtonsoft.Json;
using SocialCam.Models;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    public enum DisplayType { Regular }

    /// <summary>
    /// A group chat. Its Id is the group's guid, the id the hub routes group messages by. Stored
    /// locally as {ID, GN, GK, GCB, GCO, OWN, EXP, ENB, LAT}, the form DataLoader reads; the hub
    /// gets and sends it under the property names.
    /// </summary>
    public class GroupViewModel : ChatViewModel
    {
        private string message;
        private string groupName;
        private string groupKey;
        private string expireMessage = "";

        [JsonConstructor]
        public GroupViewModel(DisplayType displayType)
        {
        }

        /// <summary>
        /// The group this phone was added to, from the group JSON in the update's Obj.
        /// </summary>
        public GroupViewModel(EntityUpdate up) : this(DisplayType.Regular)
        {
            JsonConvert.PopulateObject(up.Obj.ToString(), this);
            ID = Guid.Parse(up.Gid);
            CreatedOn = CreatedOn.ToLocalTime();
            IsOnline = true;
            IsEnabled = true;
            Message = "In";
        }

        #region IChat
        public override string Id { get { return ID.ToString(); } }

        public override string Title { get { return GroupName; } }

        public override string ProfilePicStr { get { return null; } }

        public override ItemType Type { get { return ItemType.Group; } }

        public override object SerializeObject(bool forServer = false)
        {
            if (forServer)
                return new { ID, GroupName, GroupKey, CreatedBy, CreatedOn = CreatedOn.ToUniversalTime(), Expire };
            return new { ID, GN = GroupName, GK = GroupKey, GCB = CreatedBy, GCO = CreatedOn, OWN = IsOwn, EXP = Expire, ENB = IsEnabled, LAT = LastUpdate };
        }
        #endregion

        #region Group
        public Guid ID { get; set; }

        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The pass key a member gives to enter the group.
        /// </summary>
        public string GroupKey
        {
            get { return groupKey; }
            set { groupKey = value; RaisePropertyChanged(); }
        }

        public string CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Life of the group in minutes from CreatedOn; 0 or less never expires.
        /// </summary>
        public int Expire { get; set; }

        public bool IsOwn { get; set; }

        /// <summary>
        /// Made by the app itself (the near-by group), not known to the hub.
        /// </summary>
        public bool IsSystemCreated { get; set; }

        /// <summary>
        /// The state line of the group: "In", a server answer or an error.
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Id of the newest item, so that a re-join gets only what came after it.
        /// </summary>
        public string LastId { get { return LastItem?.ID.ToString(); } }

        /// <summary>
        /// The tile of the group in the groups panel.
        /// </summary>
        public View UI { get; set; }

        /// <summary>
        /// Whether this phone's owner sent the command that the update echoes.
        /// </summary>
        public bool DoISentThis(string cmdTyp, string senderPhone)
        {
            return senderPhone == MainViewModel.MyInfo.FullPhone;
        }
        #endregion

        #region Expiration
        public bool IsExpired
        {
            get { return Expire > 0 && DateTime.Now.Subtract(CreatedOn).TotalMinutes > Expire; }
        }

        public string ExpireMessage
        {
            get { return expireMessage; }
            private set { expireMessage = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// An expired group's tile is dimmed.
        /// </summary>
        public double Opacity { get { return IsExpired ? 0.5 : 1; } }

        /// <summary>
        /// Tells on the tile when the group expires, or that it has.
        /// </summary>
        public void CheckExpiration()
        {
            if (Expire <= 0)
                ExpireMessage = "";
            else if (IsExpired)
                ExpireMessage = "Expired";
            else
                ExpireMessage = string.Format("Expires {0:g}", CreatedOn.AddMinutes(Expire));
            RaisePropertyChanged("Opacity");
        }
        #endregion
    }
}
