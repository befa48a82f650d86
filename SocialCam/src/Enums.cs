using Newtonsoft.Json.Linq;

namespace SocialCam
{
    /// <summary>
    /// Callback for a successful server reply, handed the parsed JSON object.
    /// </summary>
    public delegate void SuccessDelegate(JObject response);
    /// <summary>
    /// Callback for a failed call, handed the raw reply text and a title to show with it.
    /// </summary>
    public delegate void ErrorDelegate(string response, string title);
    /// <summary>
    /// Back key of a carousel page, handed the name of the page it was pressed on.
    /// </summary>
    public delegate void BackBtnDelegate(string viewName);

    /// <summary>
    /// Kinds of operation sent over the hub connection.
    /// </summary>
    public enum InvokMethod
    {
        InformLocation,
        InformRemoteClick,
        InformRemoteControl,
        SendMessage,
        DeleteMessage,
        ManagePushReg,
        UserInfo,
        AREyouOFF,
        GetPushRegIds,
        LocSubscribeToThisUser,
    }

    /// <summary>
    /// NONE means no message operation is pending.
    /// </summary>
    public enum MessageOperation
    {
        COPY,
        DELETE,
        DELETEALL,
        DELETETHIS,
        NONE
    }

    public enum EntityOperation
    {
        ADD,
        REMOVE
    }

}
