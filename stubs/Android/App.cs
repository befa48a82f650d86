// Stand-in for Mono.Android's Android.App, Android.Content(.Res), Android.Net and Android.Service.Notification: the
// activity, contexts and intents, system services, notifications, the clipboard and resources, as far as SocialCam
// calls them. The phone (stubs/PhoneHost) creates the launcher activity and calls OnCreate, as StartActivity does for
// an activity of the app, which is then on the screen. Broadcasts, notifications and the clipboard are written to the
// phone's log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.Res;
using Android.Hardware.Camera2;
using Android.OS;
using Android.Runtime;
using Android.Service.Notification;
using Android.Telephony;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    public class Activity : Context
    {
        Window window;

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>
        /// The activity leaves the screen (the home key).
        /// </summary>
        protected internal virtual void OnPause()
        {
        }

        /// <summary>
        /// The activity is on the screen again.
        /// </summary>
        protected internal virtual void OnResume()
        {
        }

        /// <summary>
        /// The back key: the activity finishes.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public bool IsFinishing { get; private set; }

        public IWindowManager WindowManager { get; } = new Android.Views.WindowManager();

        public Window Window => window ?? (window = new Window(this));

        public void Finish()
        {
            IsFinishing = true;
            Phone.Write("ACTIVITY", "finish " + GetType().Name);
        }

        public void RunOnUiThread(Action action) => Looper.MainLooper.Run(action);
    }

    public abstract class IntentService : Context
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        internal string[] Actions { get; }

        public string[] Categories { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text, SubText;

        public string Category { get; set; }

        public override string ToString() => Title + ": " + Text + (string.IsNullOrEmpty(SubText) ? "" : " (" + SubText + ")");
    }

    /// <summary>
    /// Keeps the notifications shown in the status bar by id: a Notify with the id of a shown one replaces it, as on
    /// Android, and the user can swipe one away.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<int, Notification> active = new Dictionary<int, Notification>();

        internal NotificationManager()
        {
        }

        public StatusBarNotification[] GetActiveNotifications()
        {
            lock (active)
                return active.Keys.Select(id => new StatusBarNotification(id)).ToArray();
        }

        public void Notify(int id, Notification notification)
        {
            lock (active)
                active[id] = notification;
            Phone.Write("NOTIFICATION", notification.ToString());
        }

        /// <summary>
        /// The notifications in the status bar.
        /// </summary>
        internal string[] Shown
        {
            get { lock (active) return active.Values.Select(n => n.ToString()).ToArray(); }
        }

        /// <summary>
        /// The user swipes away the first shown notification that has the text; false when none has it.
        /// </summary>
        internal bool Dismiss(string text)
        {
            lock (active)
            {
                foreach (var shown in active)
                    if (shown.Value.ToString().Contains(text))
                        return active.Remove(shown.Key);
                return false;
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        NoCreate = 0x20000000
    }

    /// <summary>
    /// The phone keeps no pending intents, so NoCreate never finds one.
    /// </summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent()
        {
        }

        static PendingIntent Get(PendingIntentFlags flags) => (flags & PendingIntentFlags.NoCreate) != 0 ? null : new PendingIntent();

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(flags);

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(flags);
    }
}

namespace Android.Service.Notification
{
    public class StatusBarNotification : Java.Lang.Object
    {
        internal StatusBarNotification(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string CameraService = "camera";
        public const string ClipboardService = "clipboard";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string TelephonyService = "phone";

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        public Context ApplicationContext => this;

        public Resources Resources => Resources.Device;

        /// <summary>
        /// The phone's system services: one of each, shared by every context.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                {
                    services[name] = service = name switch
                    {
                        CameraService => new CameraManager(),
                        ClipboardService => new ClipboardManager(),
                        LocationService => new Android.Locations.LocationManager(),
                        NotificationService => new Android.App.NotificationManager(),
                        TelephonyService => new TelephonyManager(),
                        _ => null
                    };
                }
                return service;
            }
        }

        /// <summary>
        /// Writes the intent to the phone's log. An activity of the app is created and comes on the screen; its
        /// OnCreate runs on the main looper once the caller is done, as Android does. The phone has no other apps.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            Phone.Write("ACTIVITY", "start " + (intent.Component?.Name ?? intent.Action));
            if (intent.Component == null)
                return;
            var activity = (Android.App.Activity)Activator.CreateInstance(intent.Component);
            Phone.Activity = activity;
            Looper.MainLooper.Post(() => activity.OnCreate(null));
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);

        /// <summary>
        /// Writes the broadcast to the phone's log and delivers it, on the main looper, to each receiver of the app
        /// whose intent filter names its action.
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            Phone.Write("BROADCAST", intent.Action + (intent.Data == null ? "" : " " + intent.Data));
            foreach (var receiver in Phone.AppTypes().Where(t => t.IsSubclassOf(typeof(BroadcastReceiver)) && !t.IsAbstract
                && t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action))))
                Looper.MainLooper.Post(() => ((BroadcastReceiver)Activator.CreateInstance(receiver)).OnReceive(this, intent));
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        SingleTop = 0x20000000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";

        ActivityFlags flags;

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// An intent for a component of this app.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; }

        internal Type Component { get; }

        public Android.Net.Uri Data { get; private set; }

        public Bundle Extras { get; private set; }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            this.flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            (Extras ?? (Extras = new Bundle())).PutString(name, value);
            return this;
        }
    }

    public class ClipData : Java.Lang.Object
    {
        ClipData(string text) : base(text)
        {
        }

        public static ClipData NewPlainText(string label, string text) => new ClipData(text);
    }

    public class ClipboardManager : Java.Lang.Object
    {
        ClipData primaryClip;

        internal ClipboardManager()
        {
        }

        public ClipData PrimaryClip
        {
            get { return primaryClip; }
            set
            {
                primaryClip = value;
                Phone.Write("CLIPBOARD", value?.ToString());
            }
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Undefined,
        Portrait,
        Landscape
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation => Orientation.Portrait;
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Device = new Resources();

        public Configuration Configuration { get; } = new Configuration();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        /// <summary>
        /// The field of an app's Resource class (Resource.Layout, .Drawable, .Raw, ...) that holds the id, as the
        /// resource table of an APK would name it.
        /// </summary>
        internal static FieldInfo Find(string kind, int id) =>
            Phone.AppTypes()
                .Where(t => t.Name == kind && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        internal Uri(string text) : base(text)
        {
        }

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
    }
}
