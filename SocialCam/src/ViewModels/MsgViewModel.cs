using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// One item of a chat; MessageType picks its template (PersonDataTemplateSelector). Stored as
    /// {IsSendType, ID, SenderID, Title2, Header, Message, Link, DPath, OnTime, IsSeen}, the form
    /// DataLoader reads, with the type's name as IsSendType.
    /// </summary>
    public abstract class MsgViewModel : ViewModelBase, IMessageItem
    {
        private string devicePath;
        private string ownerImageSource;
        private IMessageItem head;

        protected MsgViewModel(MessageItemType messageType)
        {
            MessageType = messageType;
            ID = Guid.NewGuid();
            CreatedOn = DateTime.Now;
        }

        public Guid ID { get; set; }

        public string SenderID { get; set; }

        /// <summary>
        /// The sender's name as shown over the message.
        /// </summary>
        public string Title2 { get; set; }

        public string Header { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The picture's address, when the message carries one.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Where the message's picture is on this phone.
        /// </summary>
        public string DevicePath
        {
            get { return devicePath; }
            set
            {
                devicePath = value;
                RaisePropertyChanged();
                RaisePropertyChanged("ImageUrl");
                RaisePropertyChanged("HasImage");
            }
        }

        public bool IsSeen { get; set; }

        public MessageItemType MessageType { get; set; }

        /// <summary>
        /// The item before this one in its chat.
        /// </summary>
        public IMessageItem HEAD
        {
            get { return head; }
            set { head = value; RaisePropertyChanged("ShowUserHead"); }
        }

        public DateTime CreatedOn { get; set; }

        public DateTime CreatedDate { get { return CreatedOn; } }

        public IChat BelongsTo { get; set; }

        public object SerializeObject()
        {
            return new { IsSendType = MessageType.ToString(), ID, SenderID, Title2, Header, Message, Link, DPath = DevicePath, OnTime = CreatedOn, IsSeen };
        }

        public void UpdateImage(ImageViewModel loadedImage)
        {
            UpdateDevicePath(loadedImage.DevicePath);
        }

        public void UpdateDevicePath(string devicePath)
        {
            DevicePath = devicePath;
        }

        #region Cell
        public IMessageItem MySelf { get { return this; } }

        /// <summary>
        /// The sender's picture and name head only the first of the sender's consecutive items.
        /// </summary>
        public bool ShowUserHead { get { return HEAD == null || HEAD.SenderID != SenderID; } }

        public string OwnerImageSource
        {
            get { return ownerImageSource; }
            set { ownerImageSource = value; RaisePropertyChanged(); }
        }

        public string CreatedDateStr { get { return CreatedDate.DateTimeString(); } }

        public bool IsMessageLink { get { return MainViewModel.HasLinks(Message); } }

        /// <summary>
        /// Opens the first web address of the message.
        /// </summary>
        public ICommand OpenLinkCmd
        {
            get
            {
                return new Command(obj =>
                {
                    var url = Regex.Match(Message ?? "", @"\b(?:https?://|www\.)\S+\b").Value;
                    if (url != "")
                        Device.OpenUri(new Uri(url.StartsWith("www.") ? "http://" + url : url));
                });
            }
        }

        /// <summary>
        /// The picture from this phone once it is there, else from its address.
        /// </summary>
        public string ImageUrl { get { return string.IsNullOrWhiteSpace(DevicePath) ? Link : DevicePath; } }

        public bool HasImage { get { return !string.IsNullOrWhiteSpace(ImageUrl); } }
        #endregion
    }

    public class SentMsgViewModel : MsgViewModel
    {
        public SentMsgViewModel() : base(MessageItemType.Sent) { }
    }

    public class ReceivedMsgViewModel : MsgViewModel
    {
        public ReceivedMsgViewModel() : base(MessageItemType.Received) { }

        public DateTime ReceivedOn
        {
            get { return CreatedOn; }
            set { CreatedOn = value; }
        }

        /// <summary>
        /// Set once the receipt for the message has been handled.
        /// </summary>
        public bool IsAcked { get; set; }
    }

    /// <summary>
    /// A date line or the end-of-history mark.
    /// </summary>
    public class InfoMsgViewModel : MsgViewModel
    {
        public InfoMsgViewModel() : base(MessageItemType.Info) { }
    }

    /// <summary>
    /// The delivery state line of a chat.
    /// </summary>
    public class StatusMsgViewModel : MsgViewModel
    {
        public StatusMsgViewModel() : base(MessageItemType.Status) { }
    }
}
