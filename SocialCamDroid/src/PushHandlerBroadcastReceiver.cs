/*
 * Receives Google Cloud Messaging intents and turns each incoming message into a system
 * notification. The broadcast receiver declares the sender ids and intent filters and hands
 * intents to GcmService, whose base class dispatches the registration, unregistration, error and
 * message callbacks. A new registration id is passed to the app's push manager after a delay. A
 * message's body fields are joined into one line and shown with msg2 as the subtext, under a new
 * notification id so earlier notifications stay visible.
 */
using Android.App;
using Android.Content;
using Gcm.Client;
using Android.Graphics;
using Android.Media;
using Android.Support.V4.App;
using Android.OS;
using System.Linq;
using System.Threading.Tasks;
using SocialCam.ViewModels;

namespace SocialCam.Droid
{
    [BroadcastReceiver(Permission = Gcm.Client.Constants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new[] { "com.Nebulous.SocialCam" })]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "com.Nebulous.SocialCam" })]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "com.Nebulous.SocialCam" })]
    public class PushHandlerBroadcastReceiver : GcmBroadcastReceiverBase<GcmService>
    {
        // The service constructor passes these to GcmServiceBase as the sender ids to register
        // with.
        public static string[] SENDER_IDS = new string[]{"YOUR_GCM_SENDER_ID"};
    }

    [Service]
    public class GcmService : GcmServiceBase
    {

        public GcmService() : base(PushHandlerBroadcastReceiver.SENDER_IDS)
        {

        }

        protected override void OnRegistered(Context context, string registrationId)
        {
            // Runs on the thread pool so the callback returns at once, and hands the id to
            // MainViewModel's push manager five seconds later.
            Task.Run(async () => {
                await Task.Delay(5000);

                MainViewModel.Instance.PushNotifiManger.ManagePushRegId( registrationId);
            });
        }
        protected override void OnUnRegistered(Context context, string registrationId)
        {

        }
        protected override void OnError(Context context, string errorId)
        {

        }
        protected override void OnMessage(Context context, Intent intent)
        {
            var sbMessage = new System.Text.StringBuilder();

            var msg2 = "";

            if (intent != null && intent.Extras != null)
            {
                string ExtraKeys = "";
                // Each value under one of the three body keys is appended with ":" and a newline
                // after it. msg2 keeps the last value seen under that key, and all other keys are
                // gathered into ExtraKeys.
                foreach (var key in intent.Extras.KeySet())
                {
                    switch (key)
                    {
                        case "gcm.notification.body":
                        case "google.c.a.c_l":
                        case "message":
                            sbMessage.AppendLine(intent.Extras.Get(key).ToString() + ":");
                            break;
                        case "msg2":
                            msg2 = intent.Extras.Get(key).ToString();
                            break;

                        default:
                            ExtraKeys += string.Format("{0}:{1}{2}" , key, intent.Extras.Get(key).ToString(),"\n\r" );
                            break;
                    }
                }
            }

            // Newlines become spaces and one trailing colon is removed. For example, bodies "Hi"
            // and "Bye" give "Hi:\nBye:\n", then "Hi: Bye:" after trimming, then "Hi: Bye". With
            // no body keys the text is empty.
            var MsgBd = sbMessage.ToString().Replace('\n', ' ').Trim();
            if (MsgBd.Length > 0 && MsgBd[MsgBd.Length - 1] == ':')
            {
                MsgBd = MsgBd.Substring(0, MsgBd.Length - 1);
            }

            createNotification("Social Cam", MsgBd, msg2);
        }


        /// <summary>
        /// Builds and posts one notification that opens MainActivity. The id comes from the active
        /// notifications, and with none showing DefaultIfEmpty gives 0, so the first id is 1.
        /// </summary>
        void createNotification(string title, string desc, string msg2)
        {
            //Create notification
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            //Create an intent to show UI
            var uiIntent = new Intent(this, typeof(MainActivity));
            // ClearTop together with SingleTop brings an existing MainActivity to the front and
            // delivers the intent to it, instead of stacking a new instance.
            uiIntent.AddFlags(ActivityFlags.ClearTop);
            uiIntent.AddFlags(ActivityFlags.SingleTop);

            var builder=new NotificationCompat.Builder(this);
            builder.SetLights( (int)Color.Red,3000,3000);

            

            //Set the notification content 
            builder.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
            // The full-screen intent opens the activity, as the content intent does.
            var fullScreenIntent = PendingIntent.GetActivity(this, 0, uiIntent, 0);

            // DefaultAll turns on the default sound, vibration and lights alongside the explicit
            // sound and light settings. AutoCancel removes the notification once it is tapped.
            var notification = builder.SetContentIntent(PendingIntent.GetActivity(this, 0, uiIntent, 0))
                .SetSmallIcon(Resource.Mipmap.Eye_7_LowStorage)
                .SetTicker(title)
                .SetContentTitle(title)
                .SetContentText(desc)
                .SetSubText(msg2)
                .SetDefaults(NotificationCompat.DefaultAll)
                .SetFullScreenIntent(fullScreenIntent, true)
                .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                .SetAutoCancel(true).Build();



            // The category is set to msg2, the same text that is shown as the subtext.
            notification.Category = msg2;

            // Id is the highest shown id plus one, e.g. ids 2 and 3 showing give 4, so no shown
            // notification is replaced. GetActiveNotifications needs API 23.
            var notificationId = notificationManager.GetActiveNotifications().Select(n => n.Id).DefaultIfEmpty().Max() + 1;

            //Show the notification
            notificationManager.Notify(notificationId, notification);


        }
    }
}
