/*
 * Static process-wide values read and written by the app's start-up and lifecycle code.
 */
using System;

namespace SocialCam {
    public static class AppInfo {
		public static string OwnerInfoStr { get; set; }
		public static bool IsAppVisible { get; set; }
		public static DateTime StartTime { get; set;}
        public static string PreLoadTime { get; set; }
    }
}
