using System;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace SocialCam.Models
{
    /// <summary>
    /// A group change pushed by the hub ("getGroupUpdate"). Response says what it means for this
    /// phone, Gid is the group, CmdTyp and SenderPhone the command and the member behind it; with
    /// MyAddedToGroup, Obj holds the group's JSON.
    /// </summary>
    public class EntityUpdate
    {
        private readonly ObservableCollection<IChat> allChats;

        public EntityUpdate(ObservableCollection<IChat> allChats)
        {
            this.allChats = allChats;
        }

        public ResponseType Response { get; set; }

        public string Gid { get; set; }

        public string CmdTyp { get; set; }

        public string SenderPhone { get; set; }

        public object Obj { get; set; }

        /// <summary>
        /// Fills up from the hub's JSON; false when it is no update of a group.
        /// </summary>
        public static bool Parse(string json, ref EntityUpdate up)
        {
            try
            {
                JsonConvert.PopulateObject(json, up);
            }
            catch (JsonException)
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(up.Gid);
        }

        /// <summary>
        /// Applies the update to the chat of group Gid (the open one when it is that group):
        /// NOT_A_MEMBER_ANYMORE takes it out of the chats, any other response marks it online and
        /// updated now.
        /// </summary>
        public static void UpdateTheEntity(ref EntityUpdate up, IChat selectedChat)
        {
            var gid = up.Gid;
            var chat = (selectedChat != null && selectedChat.Id == gid) ? selectedChat : up.allChats.FirstOrDefault(c => c.Id == gid);
            if (chat == null)
                return;
            if (up.Response == ResponseType.NOT_A_MEMBER_ANYMORE)
            {
                up.allChats.Remove(chat);
            }
            else
            {
                chat.IsOnline = true;
                chat.LastUpdate = DateTime.Now;
            }
        }
    }
}
