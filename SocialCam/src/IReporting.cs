using System;

namespace SocialCam
{
    /// <summary>
    /// Usage events for the platform's analytics.
    /// </summary>
    public interface IReporting
    {
        void TrackEvent(String category, String action, String label);
    }
}
