// Stand-in for Plugin.LocalNotifications (Xam.Plugins.Notifier), which no registry here serves: the
// notification that SocialCam shows. The platform (the Android stand-in) sets Current at start.
namespace Plugin.LocalNotifications
{
    public interface ILocalNotifications
    {
        void Show(string title, string body);
    }

    public static class CrossLocalNotifications
    {
        public static ILocalNotifications Current { get; set; }
    }
}
