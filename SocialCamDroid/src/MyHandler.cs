using Android.OS;
namespace SocialCam.Droid
{
	/// <summary>
	/// Lazily creates one background HandlerThread and its Handler. The same pair is returned on
	/// every call until DestroyHandler.
	/// </summary>
	public class MyHandler
	{
        private Handler OpenCameraHandler;
        private HandlerThread thread;


        public Handler GetHandler(string handlerName)
        {
            if (OpenCameraHandler == null)
            {
                thread = new HandlerThread("OpenCamera");
                thread.Start();
                OpenCameraHandler = new Handler(thread.Looper);
            }
            return OpenCameraHandler;
        }

        /// <summary>
        /// Requires a prior GetHandler call, since thread is null otherwise. The looper quits once
        /// the messages already posted have run, so its thread ends.
        /// </summary>
        public void DestroyHandler()
        {
            thread.QuitSafely();
            thread.Dispose();
            OpenCameraHandler.Dispose();
            OpenCameraHandler = null;
            thread = null;
        }
	}
}
