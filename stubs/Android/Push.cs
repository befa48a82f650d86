// Stand-in for Android.Support.V4.App (NotificationCompat) and Gcm.Client (GCM push), which no registry here serves.
// The phone's push service answers GcmClient.Register with the phone's registration id, and a GCM message reaches
// the app as a broadcast to its receiver (Context.SendBroadcast), as on Android.
using System;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Android.Support.V4.App
{
    public class NotificationCompat
    {
        public const int DefaultAll = -1;

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context)
            {
            }

            /// <summary>
            /// In this stub, lights, sound, content intent, icon, ticker, defaults, full-screen
            /// intent and auto-cancel are ignored and only return the builder, unlike
            /// NotificationCompat.Builder, which keeps them for the notification it builds.
            /// </summary>
            public Builder SetLights(int argb, int onMs, int offMs) => this;

            public Builder SetSound(Android.Net.Uri sound) => this;

            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetSmallIcon(int icon) => this;

            public Builder SetTicker(string tickerText) => this;

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetSubText(string text)
            {
                notification.SubText = text;
                return this;
            }

            public Builder SetDefaults(int defaults) => this;

            public Builder SetFullScreenIntent(PendingIntent intent, bool highPriority) => this;

            public Builder SetAutoCancel(bool autoCancel) => this;

            /// <summary>
            /// This stub hands back the one Notification the builder holds, so a second Build
            /// returns the same object; NotificationCompat.Builder creates a new notification on
            /// each Build.
            /// </summary>
            public Notification Build() => notification;
        }
    }
}

namespace Gcm.Client
{
    public static class Constants
    {
        public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
        public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
        public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
        public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
    }

    public abstract class GcmBroadcastReceiverBase<TIntentService> : BroadcastReceiver where TIntentService : GcmServiceBase
    {
        /// <summary>
        /// Hands the intent to the app's GCM service, which the phone runs at once.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            Activator.CreateInstance<TIntentService>().HandleIntent(intent);
        }
    }

    public abstract class GcmServiceBase : IntentService
    {
        readonly string[] senderIds;

        protected GcmServiceBase(params string[] senderIds)
        {
            this.senderIds = senderIds;
        }

        protected abstract void OnRegistered(Context context, string registrationId);

        protected abstract void OnUnRegistered(Context context, string registrationId);

        protected abstract void OnError(Context context, string errorId);

        protected abstract void OnMessage(Context context, Intent intent);

        internal void HandleIntent(Intent intent)
        {
            string Extra(string key) => intent.Extras?.Get(key)?.ToString();
            switch (intent.Action)
            {
                case Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK:
                    if (Extra("registration_id") != null)
                        OnRegistered(this, Extra("registration_id"));
                    else if (Extra("unregistered") != null)
                        OnUnRegistered(this, Extra("unregistered"));
                    else
                        OnError(this, Extra("error"));
                    break;
                case Constants.INTENT_FROM_GCM_MESSAGE:
                    OnMessage(this, intent);
                    break;
                case Constants.INTENT_FROM_GCM_LIBRARY_RETRY:
                    GcmClient.Register(this, senderIds);
                    break;
            }
        }
    }

    public static class GcmClient
    {
        /// <summary>
        /// The phone's push service registers the app: its registration id (kept in phone.json as
        /// gcmRegistrationId) comes back in a registration broadcast.
        /// </summary>
        public static void Register(Context context, params string[] senderIds)
        {
            var registrationId = Phone.Setting("gcmRegistrationId");
            if (registrationId == null)
                Phone.SetSetting("gcmRegistrationId", registrationId = "APA91b" + Guid.NewGuid().ToString("N"));
            context.SendBroadcast(new Intent(Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK).PutExtra("registration_id", registrationId));
        }
    }
}
