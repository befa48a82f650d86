using System;
using System.Diagnostics;

namespace SocialCam.Droid
{
    /// <summary>
    /// Android implementation of IReporting: no analytics service here, so each event goes to the
    /// debug output.
    /// </summary>
    public class ReportingImplementation : IReporting
    {
        public void TrackEvent(String category, String action, String label)
        {
            Debug.WriteLine(category + " " + action + " " + label);
        }
    }
}
