using System.Collections.Generic;
using XamarinMapExt.Models;

namespace SocialCam.Models
{
    /// <summary>
    /// The hub's answer to a request: IsSuccess, Region the text to show, Obj the result (a group
    /// JSON, or "&lt;guid&gt;|&lt;created on&gt;"); Args carries the request's argument.
    /// </summary>
    public class TransactionArgs
    {
        public bool IsSuccess { get; set; }

        public string Region { get; set; }

        public object Obj { get; set; }

        public string Args { get; set; }
    }

    /// <summary>
    /// "Channel1": join the AddMeToGroups, leave the RemoveFromGroups and say bye (ByeList).
    /// </summary>
    public class InfomGroup
    {
        public MyInfo MyInfo { get; set; }

        public List<string> AddMeToGroups { get; set; } = new List<string>();

        public List<string> RemoveFromGroups { get; set; } = new List<string>();

        public List<DisconnectObj> ByeList { get; set; } = new List<DisconnectObj>();
    }

    /// <summary>
    /// "Channel2": my MyInfo for one connection, which gets it as hiFriend.
    /// </summary>
    public class InfomOne
    {
        public MyInfo MyInfo { get; set; }

        public string ToConnectionId { get; set; }
    }

    /// <summary>
    /// A user's position (phone id MyId), as broadcast and as received with updateLocation.
    /// </summary>
    public class InfomLocation
    {
        public string MyId { get; set; }

        public GpsLocation MyLocation { get; set; }
    }

    /// <summary>
    /// Remote control of MyId's camera switched on or off.
    /// </summary>
    public class InfomRemoteControl
    {
        public string MyId { get; set; }

        public bool IsRemoteON { get; set; }
    }

    /// <summary>
    /// Remote shutter tap from MyId, sent on the hub method "Channel3" (updateRemoteClick).
    /// </summary>
    public class InfomRemoteClick
    {
        public string MyId { get; set; }
    }

    /// <summary>
    /// Bye sent to ToConnId: the connection RemoveConnId left GroupId, or left altogether when
    /// GroupId is "#DISCONNECT#" or "#TurnOff#".
    /// </summary>
    public class DisconnectObj
    {
        public string ToConnId { get; set; }

        public string RemoveConnId { get; set; }

        public string GroupId { get; set; }
    }

    /// <summary>
    /// The hub's answer about a message: ErrorCode 999 or 1 is a failure told to the user; else
    /// ExtraInfo is the message id and Message its status.
    /// </summary>
    public class AckMsgBlock
    {
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public string ExtraInfo { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Key of a sent message; two keys with the same ID are equal.
    /// </summary>
    public class MessageID
    {
        public string ID { get; set; }

        public override bool Equals(object obj)
        {
            return obj is MessageID && ((MessageID)obj).ID == ID;
        }

        public override int GetHashCode()
        {
            return ID == null ? 0 : ID.GetHashCode();
        }
    }

    /// <summary>
    /// "InvokeNotification": push Message to the subscribers of InvokeId; InvokeOn names what the
    /// receiver runs.
    /// </summary>
    public class Notifier
    {
        public string InvokeId { get; set; }

        public string InvokeOn { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// What a group update ("getGroupUpdate") means for this phone.
    /// </summary>
    public enum ResponseType
    {
        Accepted,
        UpdateSender,
        MyAddedToGroup,
        NOT_A_MEMBER_ANYMORE
    }
}
