/*
 * Relays each CameraDevice state change to one delegate as the camera plus an event-name string,
 * swallowing any exception the delegate throws.
 */
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Java.IO;
using Java.Lang;

namespace SocialCam.Droid
{
	public  class CameraStateListener : CameraDevice.StateCallback
	{

		private CallbackCameraStateDelegate handler;

		public CameraStateListener (CallbackCameraStateDelegate Handler)
		{
			handler = Handler;
		}

		public override void OnOpened (CameraDevice camera)
		{
			try
			{
				handler.Invoke (camera,"OnOpened");
			}
			catch {
			}
		}

		public override void OnDisconnected (CameraDevice camera)
		{
			try
			{
				handler.Invoke (camera,"OnDisconnected");
			}
			catch {
			}
		}

		/// <summary>
		/// Only the "OnError" label reaches the handler; the CameraError value is not passed on.
		/// </summary>
		public override void OnError (CameraDevice camera, CameraError error)
		{
			try
			{
				handler.Invoke (camera,"OnError");
			}
			catch {
			}
		}

		public override void OnClosed (CameraDevice camera)
		{
			try
			{
				// The camera is disposed first, so the handler gets the already-disposed object
				// with the "OnClosed" label.
				camera.Dispose ();
				handler.Invoke (camera,"OnClosed");
			}
			catch {
			}
		}
	}
}
