// The C# form of R for this library's resources (Resources/drawable), as Xamarin keeps it; the values are those of
// the app's resource table, which holds the drawables of SocialCamDroid and of this library in name order.
namespace XamarinMapExt.Android
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public static int broadcastLocation = 0x7f020000;
            public static int camLoc = 0x7f020004;
            public static int currentLocation = 0x7f020005;
            public static int routeLargeDot = 0x7f020009;
            public static int routeMediumDot = 0x7f02000a;
            public static int routeSmallestDot = 0x7f02000b;
            public static int userBroadcastLoc = 0x7f02000c;
            public static int userLoc = 0x7f02000d;
        }
    }
}
