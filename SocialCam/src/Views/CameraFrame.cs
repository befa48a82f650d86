/*
 * A Xamarin.Forms Frame that starts with no inner padding.
 */
using Xamarin.Forms;

namespace SocialCam.Views
{
    public class CameraFrame:Frame
    {
        public CameraFrame()
        {
            // Zero on all four sides, so content meets the frame edges.
            this.Padding = new Thickness(0);
        }
    }
}
