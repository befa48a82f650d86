// Stand-in for Mono.Android's shared preferences (Android.Content): a context's named key-value store, kept as
// Android keeps it, in shared_prefs/NAME.xml (<map><string name="key">value</string></map>) in the phone's folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Runtime;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);

        string GetString(string key, string defValue);

        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        /// <summary>
        /// A null value removes the key.
        /// </summary>
        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor Remove(string key);

        bool Commit();
    }

    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly object gate = new object();
        readonly string file;

        public SharedPreferences(string name)
        {
            file = Path.Combine(Phone.Folder, "shared_prefs", name + ".xml");
        }

        /// <summary>
        /// Only string entries are read, so entries of other kinds in the file are invisible here
        /// and are dropped when Commit rewrites the file, while Android keeps them. The file is
        /// read again on every call, while Android reads it once and serves later reads from
        /// memory.
        /// </summary>
        Dictionary<string, string> Read() =>
            File.Exists(file) ? XElement.Load(file).Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value) : new Dictionary<string, string>();

        public bool Contains(string key)
        {
            lock (gate)
                return Read().ContainsKey(key);
        }

        public string GetString(string key, string defValue)
        {
            lock (gate)
                return Read().TryGetValue(key, out var value) ? value : defValue;
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences preferences;
            readonly List<KeyValuePair<string, string>> changes = new List<KeyValuePair<string, string>>();

            public Editor(SharedPreferences preferences)
            {
                this.preferences = preferences;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes.Add(new KeyValuePair<string, string>(key, value));
                return this;
            }

            public ISharedPreferencesEditor Remove(string key) => PutString(key, null);

            public bool Commit()
            {
                lock (gate)
                {
                    var values = preferences.Read();
                    foreach (var change in changes)
                    {
                        if (change.Value == null)
                            values.Remove(change.Key);
                        else
                            values[change.Key] = change.Value;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(preferences.file));
                    new XElement("map", values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(preferences.file);
                }
                changes.Clear();
                return true;
            }
        }
    }
}
