// Stand-in for Mono.Android's Android.Telephony, Android.Provider (contacts, settings), Android.Database,
// CursorLoader (Android.Content), Android.Media and Android.Locations: the phone's SIM (phone.json), its SMS, its
// contacts provider (contacts.json in the phone's folder), sounds and its GPS (phone.json latitude and longitude).
// An SMS and a sound are written to the phone's log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Android.App;
using Android.Database;
using Android.Runtime;

namespace Android.Telephony
{
    public sealed class SmsManager : Java.Lang.Object
    {
        SmsManager()
        {
        }

        public static SmsManager Default { get; } = new SmsManager();

        public void SendTextMessage(string destinationAddress, string scAddress, string text, PendingIntent sentIntent, PendingIntent deliveryIntent)
        {
            Phone.Write("SMS", "to " + destinationAddress + ": " + text);
        }
    }

    public class TelephonyManager : Java.Lang.Object
    {
        internal TelephonyManager()
        {
        }

        public string Line1Number => Phone.Setting("line1Number");

        public string SimCountryIso => Phone.Setting("simCountryIso") ?? "";

        public bool IsSmsCapable => true;

        public string DeviceId => Phone.Setting("deviceId");

        public string DeviceSoftwareVersion => Phone.Setting("deviceSoftwareVersion");
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }

    public static class ContactsContract
    {
        public static class CommonDataKinds
        {
            public static class Phone
            {
                public static readonly Android.Net.Uri ContentUri = new Android.Net.Uri("content://com.android.contacts/data/phones");
            }
        }

        public static class Contacts
        {
            public static class InterfaceConsts
            {
                public const string DisplayName = "display_name";
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToNext();

        int GetColumnIndex(string columnName);

        string GetString(int columnIndex);

        void Close();
    }
}

namespace Android.Content
{
    /// <summary>
    /// Loads the rows of the phone's contacts provider: contacts.json in the phone's folder, an array of rows such as
    /// {"display_name": "Ann Lee", "data4": "+15550100"}, ordered by the column the sort order names first.
    /// </summary>
    public class CursorLoader : Java.Lang.Object
    {
        readonly string sortOrder;

        public CursorLoader(Context context, Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            this.sortOrder = sortOrder;
        }

        public Java.Lang.Object LoadInBackground()
        {
            var file = Path.Combine(Phone.Folder, "contacts.json");
            var rows = File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)).AsArray().Select(row => row.AsObject().ToDictionary(c => c.Key, c => c.Value?.ToString())).ToList()
                : new List<Dictionary<string, string>>();
            var column = sortOrder?.Split(' ')[0];
            if (!string.IsNullOrEmpty(column))
                rows = rows.OrderBy(row => row.GetValueOrDefault(column), StringComparer.CurrentCulture).ToList();
            return new Cursor(rows);
        }

        sealed class Cursor : Java.Lang.Object, ICursor
        {
            readonly List<Dictionary<string, string>> rows;
            readonly List<string> columns;
            int position = -1;

            public Cursor(List<Dictionary<string, string>> rows)
            {
                this.rows = rows;
                columns = rows.SelectMany(row => row.Keys).Distinct().ToList();
            }

            public bool MoveToNext()
            {
                position = Math.Min(position + 1, rows.Count);
                return position < rows.Count;
            }

            public int GetColumnIndex(string columnName) => columns.IndexOf(columnName);

            public string GetString(int columnIndex) => rows[position].GetValueOrDefault(columns[columnIndex]);

            public void Close()
            {
                rows.Clear();
            }
        }
    }
}

namespace Android.Media
{
    /// <summary>
    /// A player holds the phone's audio resources until Release. As on Android, one collected without Release says so
    /// in the log.
    /// </summary>
    public class MediaPlayer : Java.Lang.Object
    {
        bool released;

        MediaPlayer(string name) : base(name)
        {
        }

        ~MediaPlayer()
        {
            if (!released)
                Phone.Write("SOUND", ToString() + ": MediaPlayer finalized without being released");
        }

        /// <summary>
        /// A player of the app's raw resource resid; null when there is none.
        /// </summary>
        public static MediaPlayer Create(Android.Content.Context context, int resid)
        {
            var field = Android.Content.Res.Resources.Find("Raw", resid);
            return field == null ? null : new MediaPlayer(field.Name);
        }

        public void Start()
        {
            Phone.Write("SOUND", ToString());
        }

        public void Release()
        {
            released = true;
        }
    }

    public enum RingtoneType
    {
        Notification = 2
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => new Android.Net.Uri("content://settings/system/notification_sound");
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public double Latitude { get; internal set; }

        public double Longitude { get; internal set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
    }

    sealed class LocationListener : Java.Lang.Object, ILocationListener
    {
        readonly Action<Location> changed;

        public LocationListener(Action<Location> changed)
        {
            this.changed = changed;
        }

        public void OnLocationChanged(Location location) => changed(location);
    }

    /// <summary>
    /// The phone's GPS. Its position is phone.json's latitude and longitude, and Phone.SetLocation moves it. A listener
    /// gets the position on the main looper when it asks for updates, and again each time the phone moves.
    /// </summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        static readonly List<ILocationListener> listeners = new List<ILocationListener>();

        static LocationManager()
        {
            Phone.Moved += () =>
            {
                lock (listeners)
                    listeners.ForEach(Deliver);
            };
        }

        internal LocationManager()
        {
        }

        public Location GetLastKnownLocation(string provider) =>
            double.TryParse(Phone.Setting("latitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
            && double.TryParse(Phone.Setting("longitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
                ? new Location { Latitude = latitude, Longitude = longitude } : null;

        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (listeners)
                listeners.Add(listener);
            Deliver(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (listeners)
                listeners.Remove(listener);
        }

        static void Deliver(ILocationListener listener)
        {
            var location = new LocationManager().GetLastKnownLocation(GpsProvider);
            if (location != null)
                Android.OS.Looper.MainLooper.Post(() => listener.OnLocationChanged(location));
        }
    }
}
