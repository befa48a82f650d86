using System;
using System.Diagnostics;

namespace SocialCam
{
    /// <summary>
    /// Writes exceptions that the app catches and goes on from to the debug output.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public void CaptureException(Exception ex)
        {
            Debug.WriteLine(ex);
        }
    }
}
