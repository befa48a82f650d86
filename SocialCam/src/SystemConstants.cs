namespace SocialCam
{
    /// <summary>
    /// Fixed values of the app and its hub.
    /// </summary>
    public static class SystemConstants
    {
        /// <summary>
        /// The official "Social Camera Group" every user is asked to join.
        /// </summary>
        public const string SocialCamGrpId = "9e25baa0-f321-4308-ab18-7b7b07321697";

        /// <summary>
        /// Hub methods by channel number: 0 the message channel, n the method "Channel&lt;n&gt;".
        /// </summary>
        public static readonly string[] ChannelName = { "ChannelM", "Channel1", "Channel2", "Channel3" };
    }

    /// <summary>
    /// Names of the views that OnViewChangeRequest can ask for.
    /// </summary>
    public static class ApplicationViews
    {
        public const string SettingPage = "SettingPage";
    }
}
