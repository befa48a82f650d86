/*
 * Keeps the app's settings as strings in a private shared-preferences file named "SocialCam",
 * opened through Forms.Context on every call, so Forms must be initialized first. A missing key
 * reads as null. Writes and removals commit synchronously and return whether the commit succeeded.
 */
using Android.Content;
using Xamarin.Forms;

namespace SocialCam.Droid
{
    /// <summary>
    /// Android implementation of IPreference: the app's local settings, kept in its shared
    /// preferences.
    /// </summary>
    public class PreferenceImplementation : IPreference
    {
        private static ISharedPreferences Preferences
        {
            get { return Forms.Context.GetSharedPreferences("SocialCam", FileCreationMode.Private); }
        }

        public string GetLocalSettingValue(string key)
        {
            return Preferences.GetString(key, null);
        }

        public bool IsLocalSettingKeyExits(string key)
        {
            return Preferences.Contains(key);
        }

        public bool UpdateLocalSetting(string key, string value)
        {
            return Preferences.Edit().PutString(key, value).Commit();
        }

        public bool RemoveLocalSettingKey(string key)
        {
            return Preferences.Edit().Remove(key).Commit();
        }
    }
}
