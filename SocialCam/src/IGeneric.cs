using System;
using System.Threading.Tasks;

namespace SocialCam
{
    /// <summary>
    /// The platform's own dialogs.
    /// </summary>
    public interface IGeneric
    {
        /// <summary>
        /// Shows a message with one button; completes when it is dismissed.
        /// </summary>
        Task Dialog(String title, String message, String buttonText);

        /// <summary>
        /// Asks a yes/no question; true when yesText was chosen.
        /// </summary>
        Task<bool> Confirm_YN_Dialog(String title, String message, String yesText, String noText);
    }
}
