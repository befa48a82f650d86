// Stand-in for the XLabs Forms controls, which no registry here serves: the gesture frame and the round
// image that SocialCam's pages build. The platform (the Android stand-in) raises the gestures.
using System;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    /// <summary>
    /// Holds a content and reports the single tap and the upward and downward swipes made on it.
    /// </summary>
    public class GestureFrame : ContentView
    {
        public event EventHandler SingleTap;

        public event EventHandler SwipeTop;

        public event EventHandler SwipeDown;

        /// <summary>
        /// The platform raises the single tap with the tap's position as the sender.
        /// </summary>
        public void SendSingleTap(object tap) => SingleTap?.Invoke(tap, EventArgs.Empty);

        public void SendSwipeTop() => SwipeTop?.Invoke(this, EventArgs.Empty);

        public void SendSwipeDown() => SwipeDown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An image shown in a circle, filled and bordered with the given colours.
    /// </summary>
    public class CircleImage : Image
    {
        public static readonly BindableProperty FillColorProperty = BindableProperty.Create("FillColor", typeof(Color), typeof(CircleImage), Color.Default);

        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create("BorderColor", typeof(Color), typeof(CircleImage), Color.Default);

        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create("BorderThickness", typeof(int), typeof(CircleImage), 0);
    }
}
