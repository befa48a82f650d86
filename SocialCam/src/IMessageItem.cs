/*
 * Declares a message item that is sent, received, info or status, links back to its chat through
 * BelongsTo, and can reference another item through HEAD.
 */
using System;
using SocialCam.ViewModels;

namespace SocialCam
{
    public enum MessageItemType { Sent, Received, Info, Status }
    public interface IMessageItem
    {
        Guid ID { get; set; }
        String SenderID { get; set; }

        String Title2 { get; set; }
        String Header { get; set; }
        String Message { get; set; }
        String Link { get; set; }
        String DevicePath { get; set; }
        bool IsSeen { get; set; }

        MessageItemType MessageType { get; set; }

        IMessageItem HEAD { get; set; }

        /// <summary>
        /// Only readable through this interface, so implementers decide how it gets its value.
        /// </summary>
        DateTime CreatedDate { get; }

        Object SerializeObject();


        IChat BelongsTo { get; set; }

        void UpdateImage(ImageViewModel loadedImage);

    }
}
