namespace SocialCam.Models
{
    /// <summary>
    /// A question for the page (ConfirmationBoxObj): CallingMethod picks the kind of prompt,
    /// CalledBy the command that gets the answer.
    /// </summary>
    public class DisplayMessage
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string CallingMethod { get; set; }

        public string CalledBy { get; set; }
    }

    /// <summary>
    /// Asks the page to confirm the current picture as profile picture.
    /// </summary>
    public class SetProfilePicM
    {
    }

    /// <summary>
    /// Asks the page to confirm clearing the chat Title.
    /// </summary>
    public class DeleteIchat
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// A notification for the platform while the app is not visible (NotifyCommand).
    /// </summary>
    public class NMessage
    {
        public string Title { get; set; }

        public string Message { get; set; }
    }
}
