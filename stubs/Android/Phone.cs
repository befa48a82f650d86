// Stand-in for the Android device itself (no Android here), with Android.Runtime.PreserveAttribute (Mono.Android).
// Phone is the seam to the phone host (stubs/PhoneHost): the phone's folder and settings, the log where the plain
// device outputs (toast, notification, SMS, sound, broadcast, alert, action sheet) are written, and the open
// questions (alerts, action sheets) the phone answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;

namespace Android.Runtime
{
    public static class Phone
    {
        internal const int ScreenWidth = 1080, ScreenHeight = 1920, Dpi = 480;
        internal const double Density = Dpi / 160.0;

        static readonly object gate = new object();
        static readonly List<string> log = new List<string>();
        static readonly List<Question> questions = new List<Question>();
        static string folder;

        /// <summary>
        /// The phone's folder: $SOCIALCAM_PHONE, else ./phone. It holds storage/, phone.json and contacts.json.
        /// </summary>
        public static string Folder
        {
            get { return folder ?? (folder = Path.GetFullPath(Environment.GetEnvironmentVariable("SOCIALCAM_PHONE") ?? "phone")); }
            set { folder = value; }
        }

        /// <summary>
        /// The external storage root, with DCIM/Camera and Pictures in it, as a phone has them.
        /// </summary>
        public static string Storage
        {
            get
            {
                var storage = Path.Combine(Folder, "storage");
                Directory.CreateDirectory(Path.Combine(storage, "DCIM", "Camera"));
                Directory.CreateDirectory(Path.Combine(storage, "Pictures"));
                return storage;
            }
        }

        /// <summary>
        /// The assemblies of the phone's process: those loaded beside this one (a test may run phones side by side,
        /// each in its own load context).
        /// </summary>
        internal static IEnumerable<Assembly> Assemblies => AssemblyLoadContext.GetLoadContext(typeof(Phone).Assembly).Assemblies;

        /// <summary>
        /// The public types of the loaded assemblies, where the phone looks for the app's resources and receivers.
        /// </summary>
        internal static IEnumerable<Type> AppTypes() =>
            Assemblies.SelectMany(a => a.IsDynamic ? Type.EmptyTypes : a.GetExportedTypes());

        static string SettingsFile => Path.Combine(Folder, "phone.json");

        /// <summary>
        /// A value of phone.json (line1Number, simCountryIso, deviceId, latitude, longitude, ...), null when unset.
        /// </summary>
        public static string Setting(string key)
        {
            lock (gate)
                return File.Exists(SettingsFile) ? JsonNode.Parse(File.ReadAllText(SettingsFile))?[key]?.ToString() : null;
        }

        public static void SetSetting(string key, string value)
        {
            lock (gate)
            {
                var settings = File.Exists(SettingsFile) ? JsonNode.Parse(File.ReadAllText(SettingsFile)).AsObject() : new JsonObject();
                settings[key] = value;
                Directory.CreateDirectory(Folder);
                File.WriteAllText(SettingsFile, settings.ToJsonString());
            }
        }

        /// <summary>
        /// The activity on the screen: the launcher, then the last one started.
        /// </summary>
        public static Android.App.Activity Activity { get; set; }

        internal static event Action Moved;

        /// <summary>
        /// Moves the phone: its GPS position (phone.json latitude and longitude) goes to the app's location listeners.
        /// </summary>
        public static void SetLocation(double latitude, double longitude)
        {
            SetSetting("latitude", latitude.ToString(CultureInfo.InvariantCulture));
            SetSetting("longitude", longitude.ToString(CultureInfo.InvariantCulture));
            Moved?.Invoke();
        }

        /// <summary>
        /// Raised with each line written to the log, on the thread that wrote it.
        /// </summary>
        public static event Action<string> Written;

        public static string[] Lines
        {
            get { lock (gate) return log.ToArray(); }
        }

        public static void Write(string kind, string text)
        {
            var line = kind + ": " + text;
            lock (gate)
                log.Add(line);
            Written?.Invoke(line);
        }

        public sealed class Question
        {
            /// <summary>
            /// The question as the log has it.
            /// </summary>
            public string Line { get; internal set; }

            public string[] Choices { get; internal set; }

            internal Action<string> Answered;
        }

        public static Question[] Questions
        {
            get { lock (gate) return questions.ToArray(); }
        }

        internal static void Ask(string kind, string title, string message, IEnumerable<string> choices, Action<string> answered)
        {
            var question = new Question { Choices = choices.Where(c => c != null).ToArray(), Answered = answered };
            var text = title + (message == null ? "" : ": " + message) + string.Concat(question.Choices.Select(c => " [" + c + "]"));
            question.Line = kind + ": " + text;
            lock (gate)
                questions.Add(question);
            Write(kind, text);
        }

        /// <summary>
        /// Answers the oldest open question with one of its choices (case-insensitive); false when the text fits none.
        /// </summary>
        public static bool Answer(string text)
        {
            Question question;
            string choice;
            lock (gate)
            {
                question = questions.FirstOrDefault();
                choice = question?.Choices.FirstOrDefault(c => string.Equals(c, text?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (choice == null)
                    return false;
                questions.Remove(question);
            }
            question.Answered(choice);
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}
