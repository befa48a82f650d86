/*
 * Declares the contract for a chat entry of user, group or error kind that owns an observable list
 * of message items, alongside settable display flags and a replaceable persistence callback.
 */
using System;
using System.Collections.ObjectModel;

namespace SocialCam
{    
    public enum ItemType { User, Group, Error }
    /// <summary>
    /// Receives the new chat first and the previous one second.
    /// </summary>
    public delegate void IChatChangedDelegate(IChat newobj, IChat Old);

    public interface IChat
    {
        #region NonChangeable Fields
        String Id { get; }
        String ActId { get;  }
        String Title { get; }
        String ProfilePicStr { get; }
        #endregion

        #region Activity Interface

        bool IsOpened { get; set; }
        bool IsOnline { get; set; }
        bool IsSelected { get; set; }
        bool IsEnabled { get; set; }
        bool IsOnTop { get; set; }

        String NumOfUnSeenMessage { get; }

        ItemType Type { get; }

        /// <summary>
        /// Settable from outside, taking the chat and a boolean flag.
        /// </summary>
        Action<IChat, bool> PersistDelegate { get; set; }

        Object SerializeObject(bool forServer = false);

        DateTime LastUpdate { get; set; }

        ObservableCollection<IMessageItem> Activities { get; set; }

        IMessageItem LastItem { get; set; }

        /// <summary>
        /// The newest received item, or null when the chat has none.
        /// </summary>
        IMessageItem GetLastActivityReceive { get; }

        /// <summary>
        /// Callers that omit DoPersist pass true.
        /// </summary>
        void AddNewActivity(IMessageItem newItem, bool DoPersist = true);
        void RemoveActivity(IMessageItem removeItem);

        IMessageItem GetThisActivity(String ID);

        void ActivitPersist();

        #endregion

    }
}
