// Stand-in for the Android side of XLabs (Xamarin.Forms.Labs.Droid: MediaPicker, Geolocator) and of
// Plugin.LocalNotifications (LocalNotificationsImplementation), which no registry here serves. The media picker takes
// a picture with the phone's back camera and saves it as a JPEG in DCIM/Camera, or has the user pick one of the
// pictures in the phone's storage (the phone asks which); the geolocator answers with the phone's GPS position; a
// local notification goes to the phone's log.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Locations;
using Android.Runtime;
using SkiaSharp;
using Xamarin.Forms.Labs.Services.Geolocation;
using Xamarin.Forms.Labs.Services.Media;
using Camera = Android.Hardware.Camera2.CameraDevice;

namespace Xamarin.Forms.Labs.Droid.Services.Media
{
    public class MediaPicker : IMediaPicker
    {
        public Task<MediaFile> TakePhotoAsync(CameraMediaStorageOptions options)
        {
            var path = Path.Combine(Phone.Storage, "DCIM", "Camera", "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
            using (var frame = new Camera("0", null, null).Frame(720, 1280, null))
            {
                var scale = Math.Min(1, (options.MaxPixelDimension ?? 1280) / 1280f);
                using (var picture = frame.Resize(new SKImageInfo((int)(720 * scale), (int)(1280 * scale)), new SKSamplingOptions(SKFilterMode.Linear)))
                using (var file = File.Create(path))
                    picture.Encode(file, SKEncodedImageFormat.Jpeg, 90);
            }
            Phone.Write("CAMERA", "picture " + path);
            return Task.FromResult(new MediaFile(path, () => File.OpenRead(path)));
        }

        /// <summary>
        /// The phone asks which of the JPEG and PNG pictures in its storage to pick; Cancel cancels the task.
        /// </summary>
        public Task<MediaFile> SelectPhotoAsync(CameraMediaStorageOptions options)
        {
            var storage = Phone.Storage;
            var pictures = Directory.EnumerateFiles(storage, "*", SearchOption.AllDirectories)
                .Where(f => new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f => Path.GetRelativePath(storage, f)).OrderBy(f => f);
            var picked = new TaskCompletionSource<MediaFile>();
            Phone.Ask("GALLERY", "Select a picture", null, pictures.Append("Cancel"), choice =>
            {
                var path = Path.Combine(storage, choice);
                if (choice == "Cancel")
                    picked.SetCanceled();
                else
                    picked.SetResult(new MediaFile(path, () => File.OpenRead(path)));
            });
            return picked.Task;
        }
    }
}

namespace Xamarin.Forms.Labs.Droid.Services.Geolocation
{
    public class Geolocator : IGeolocator
    {
        public bool IsGeolocationAvailable => true;

        /// <summary>
        /// The phone's location is on unless phone.json sets locationEnabled to false.
        /// </summary>
        public bool IsGeolocationEnabled => Phone.Setting("locationEnabled") != "false";

        /// <summary>
        /// The phone's GPS fix; without one the task waits for the phone to move, and is cancelled after timeout ms.
        /// </summary>
        public Task<Position> GetPositionAsync(int timeout)
        {
            var found = new TaskCompletionSource<Position>();
            var manager = new LocationManager();
            var listener = new LocationListener(location => found.TrySetResult(new Position { Latitude = location.Latitude, Longitude = location.Longitude }));
            manager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0, listener);
            Task.Delay(timeout).ContinueWith(_ => found.TrySetCanceled());
            found.Task.ContinueWith(_ => manager.RemoveUpdates(listener));
            return found.Task;
        }
    }
}

namespace Plugin.LocalNotifications
{
    public class LocalNotificationsImplementation : ILocalNotifications
    {
        public void Show(string title, string body)
        {
            Phone.Write("NOTIFICATION", title + ": " + body);
        }
    }
}
