using System;
using Xamarin.Forms;

namespace SocialCam.Droid
{
    /// <summary>
    /// Android implementation of ITimer: a one-shot timer on the main thread. Nothing in the app
    /// waits for it to run out.
    /// </summary>
    public class TimerImplementation : Services.ITimer
    {
        public void Start(int milliseconds)
        {
            Device.StartTimer(TimeSpan.FromMilliseconds(milliseconds), () => false);
        }
    }
}
