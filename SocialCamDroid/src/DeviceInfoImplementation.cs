/*
 * Captures the current activity's screen to a PNG, plays a bundled sound, builds app ids from a
 * new GUID plus optional parts, and reports the device's serial, model and OS release. Each member
 * reads platform state directly, with the activity taken from MainActivity.MainContext. The only
 * state kept between calls is the media player used for playback.
 */
using Android.OS;
using Android.Telephony;
using Java.IO;
using Uri = System.Uri;
using System;
using System.IO;
using Xamarin.Forms;
using SocialCam.Models;
using Android.Media;
using Android.Graphics;
using Environment = Android.OS.Environment;

namespace SocialCam.Droid
{
    public class DeviceInfoImplementation : IDeviceInfo
    {
        private MediaPlayer _mediaPlayer;

        /// <summary>
        /// Renders the activity's decor view into a full-size ARGB bitmap and writes it as
        /// Pictures/screenshot.png. Each capture overwrites the last one, because FileMode.Create
        /// truncates the file. The quality value 90 has no effect for PNG, which Android encodes
        /// losslessly.
        /// </summary>
        public void Capture()
        {
            var folderPath = Environment.GetExternalStoragePublicDirectory(Environment.DirectoryPictures).AbsolutePath;

            var pathToNewFile = folderPath + Java.IO.File.Separator + "screenshot.png";

            // now that we have the path where we want to save the file and its name we can 
            // initializes the stream that will be used to save the file 
            Android.Views.View rootView = ((Android.App.Activity)MainActivity.MainContext).Window.DecorView.RootView;
            // The view must already be laid out, because a width or height of zero makes
            // CreateBitmap throw.
            using (var bitmap = Bitmap.CreateBitmap(rootView.Width, rootView.Height, Bitmap.Config.Argb8888))
            {

                Canvas c = new Canvas(bitmap);
                rootView.Draw(c);


                using (var os = new FileStream(pathToNewFile, FileMode.Create))
                {
                    bitmap.Compress(Bitmap.CompressFormat.Png, 90, os);
                    os.Flush();
                    os.Close();
                }
            }
        }
        public bool PlaySound(string fileName)
        {
            try
            {
                // Kept in a field so the player stays referenced while it plays; the one before
                // is released first. Any failure returns false instead of throwing.
                _mediaPlayer?.Release();
                _mediaPlayer = MediaPlayer.Create(MainActivity.MainContext, Resource.Raw.Photo_Effect);
                _mediaPlayer.Start();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Joins the prefix, a new GUID in its 36-character hyphenated form, the device serial when
        /// usingPhoneId is true, and the suffix, skipping a null or empty prefix or suffix. For
        /// example, prefix "u-" with suffix "-x" and no phone id gives "u-", then the GUID, then
        /// "-x".
        /// </summary>
        public string GenerateAppId(bool usingPhoneId = false, string prefix = null, string suffix = null)
        {
            var appId = "";
            if (!string.IsNullOrEmpty(prefix))
            {
                appId += prefix;
            }
            appId += Guid.NewGuid().ToString();
            if (usingPhoneId)
            {
                appId += Id;
            }
            if (!string.IsNullOrEmpty(suffix))
            {
                appId += suffix;
            }
            return appId;
        }
        public string Id
        {
            get
            {
                return Build.Serial;
            }
        }
        public string Model
        {
            get
            {
                return Build.Model;
            }
        }
        public string Version
        {
            get
            {
                return Android.OS.Build.VERSION.Release;
            }
        }
        /// <summary>
        /// Parses the release string, so "8.1.0" gives 8.1.0. A release with a single number such
        /// as "9" does not parse, because Version needs at least major and minor, and yields 0.0.
        /// </summary>
        public Version VersionNumber
        {
            get
            {
                try { return new Version(Version); }
                catch { return new Version(); }
            }
        }
    }
}
