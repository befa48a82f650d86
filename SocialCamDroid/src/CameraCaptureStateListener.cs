using System;
using Android.Hardware.Camera2;

namespace SocialCam.Droid
{
    /// <summary>
    /// Hands the result of configuring a capture session to the actions the renderer sets.
    /// </summary>
    public class CameraCaptureStateListener : CameraCaptureSession.StateCallback
    {
        public Action<CameraCaptureSession> OnConfiguredAction { get; set; }

        public Action<CameraCaptureSession> OnConfigureFailedAction { get; set; }

        public override void OnConfigured(CameraCaptureSession session)
        {
            OnConfiguredAction?.Invoke(session);
        }

        public override void OnConfigureFailed(CameraCaptureSession session)
        {
            OnConfigureFailedAction?.Invoke(session);
        }
    }
}
