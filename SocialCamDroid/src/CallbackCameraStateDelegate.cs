using Android.Hardware.Camera2;

namespace SocialCam.Droid
{
    /// <summary>
    /// Receives the camera's state as "OnOpened", "OnDisconnected", "OnError" or "OnClosed".
    /// </summary>
    public delegate void CallbackCameraStateDelegate(CameraDevice camera, string state);
}
