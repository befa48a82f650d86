using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// What a one-to-one chat (MyInfoViewModel) and a group chat (GroupViewModel) share: the
    /// activity list, the unseen count and the flags the chat list shows. The chat is stored under
    /// Id and its activities under ActId, both through PersistDelegate.
    /// </summary>
    public abstract class ChatViewModel : ViewModelBase, IChat
    {
        private bool isOpened;
        private bool isOnline;
        private bool isSelected;
        private bool isEnabled;
        private bool isOnTop;
        private int unSeenCount;
        private DateTime lastUpdate;

        #region NonChangeable Fields
        public abstract string Id { get; }

        public string ActId { get { return "A:" + Id; } }

        public abstract string Title { get; }

        public abstract string ProfilePicStr { get; }

        public abstract ItemType Type { get; }
        #endregion

        #region Flags
        /// <summary>
        /// Opening the chat marks its received items as seen and clears the unseen count.
        /// </summary>
        public bool IsOpened
        {
            get { return isOpened; }
            set
            {
                isOpened = value;
                RaisePropertyChanged();
                if (value && unSeenCount > 0)
                {
                    foreach (var item in Activities.Where(a => a.MessageType == MessageItemType.Received))
                        item.IsSeen = true;
                    SetUnSeenCount(0);
                    ActivitPersist();
                }
            }
        }

        public bool IsOnline
        {
            get { return isOnline; }
            set { isOnline = value; RaisePropertyChanged(); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Whether pictures are shared with this chat; a change is saved with the chat.
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    RaisePropertyChanged();
                    PersistDelegate?.Invoke(this, false);
                }
            }
        }

        public bool IsOnTop
        {
            get { return isOnTop; }
            set { isOnTop = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// A line of dashes as long as the title; the lists lay it over the name of a disabled chat.
        /// </summary>
        public string NameStrike { get { return new string('-', (Title ?? "").Length); } }
        #endregion

        #region Activity Interface
        /// <summary>
        /// Empty while nothing is unseen.
        /// </summary>
        public string NumOfUnSeenMessage { get { return unSeenCount > 0 ? unSeenCount.ToString() : ""; } }

        public void SetUnSeenCount(int count)
        {
            unSeenCount = count;
            RaisePropertyChanged("NumOfUnSeenMessage");
        }

        public Action<IChat, bool> PersistDelegate { get; set; }

        public abstract object SerializeObject(bool forServer = false);

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; RaisePropertyChanged(); }
        }

        public ObservableCollection<IMessageItem> Activities { get; set; } = new ObservableCollection<IMessageItem>();

        public IMessageItem LastItem { get; set; }

        public IMessageItem GetLastActivityReceive
        {
            get { return Activities.LastOrDefault(a => a.MessageType == MessageItemType.Received); }
        }

        /// <summary>
        /// Appends the item after a date line when its day differs from the last item's, links it
        /// to the last item through HEAD and counts it as unseen when it is received while the chat
        /// is closed.
        /// </summary>
        public void AddNewActivity(IMessageItem newItem, bool DoPersist = true)
        {
            if (LastItem == null || LastItem.CreatedDate.Date != newItem.CreatedDate.Date)
                Activities.Add(new InfoMsgViewModel { Message = newItem.CreatedDate.DateString() });
            newItem.HEAD = LastItem;
            newItem.BelongsTo = this;
            if (newItem.MessageType == MessageItemType.Received)
            {
                newItem.IsSeen = IsOpened;
                if (!IsOpened)
                    SetUnSeenCount(unSeenCount + 1);
            }
            Activities.Add(newItem);
            LastItem = newItem;
            LastUpdate = newItem.CreatedDate;
            if (DoPersist)
                ActivitPersist();
        }

        public void RemoveActivity(IMessageItem removeItem)
        {
            Activities.Remove(removeItem);
            if (LastItem == removeItem)
                LastItem = Activities.LastOrDefault(a => a.MessageType == MessageItemType.Sent || a.MessageType == MessageItemType.Received);
            ActivitPersist();
        }

        public IMessageItem GetThisActivity(string ID)
        {
            return Activities.FirstOrDefault(a => a.ID.ToString() == ID);
        }

        public void ActivitPersist()
        {
            PersistDelegate?.Invoke(this, true);
        }
        #endregion
    }
}
