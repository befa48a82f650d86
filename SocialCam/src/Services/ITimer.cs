using System;

namespace SocialCam.Services
{
    /// <summary>
    /// A platform timer; the debug capture starts it before it takes the picture.
    /// </summary>
    public interface ITimer
    {
        /// <summary>
        /// Starts the timer for the given milliseconds.
        /// </summary>
        void Start(int milliseconds);
    }
}
