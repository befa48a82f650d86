using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Widget;
using Gcm.Client;
using Plugin.LocalNotifications;
using SocialCam.Models;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Labs.Droid.Services.Geolocation;
using Xamarin.Forms.Labs.Droid.Services.Media;
using Xamarin.Forms.Labs.Services.Geolocation;
using Xamarin.Forms.Labs.Services.Media;
using Xamarin.Forms.Platform.Android;
using XamarinMapExt.Models;

namespace SocialCam.Droid
{
    /// <summary>
    /// The app's activity, started by the splash: starts Forms and the app with the Android
    /// implementations of its services and, once there is an owner, gives the view model its
    /// platform commands, registers for push, loads the stored chats and connects the hub.
    /// </summary>
    [Activity(Label = "Social Cam")]
    public class MainActivity : FormsApplicationActivity, ILocationListener
    {
        public static Context MainContext;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            MainContext = this;

            Forms.Init(this, bundle);
            Xamarin.FormsMaps.Init(this, bundle);
            XamarinMapExt.Android.MyCustomMapRenderer.Init();

            DependencyService.Register<IDeviceInfo, DeviceInfoImplementation>();
            DependencyService.Register<ISelectSavePicture, SelectSavePicture>();
            DependencyService.Register<IPreference, PreferenceImplementation>();
            DependencyService.Register<IGeneric, GenericImplementation>();
            DependencyService.Register<IReporting, ReportingImplementation>();
            DependencyService.Register<Services.ITimer, TimerImplementation>();
            DependencyService.Register<IMediaPicker, MediaPicker>();
            DependencyService.Register<IGeolocator, Geolocator>();

            var app = new App();
            // After a login the app has connected the hub; the rest is done here.
            app.OnLoadingMainView += (sender, e) => InitializeOwner();
            LoadApplication(app);
            if (app.HasOwner)
                InitializeOwner();
        }

        private LocationManager Locations
        {
            get { return (LocationManager)GetSystemService(LocationService); }
        }

        /// <summary>
        /// The platform commands of the view model, the push registration (its id goes to the
        /// owner's hub), then the stored chats and the hub.
        /// </summary>
        private async void InitializeOwner()
        {
            var viewModel = MainViewModel.Instance;
            viewModel.ToastMessageCommand = new Command<string>(message => RunOnUiThread(() => Toast.MakeText(this, message, ToastLength.Short).Show()));
            viewModel.NotifyCommand = new Command<NMessage>(message => CrossLocalNotifications.Current.Show(message.Title, message.Message));
            viewModel.DeleteFileCommand = new Command<string>(path => new Java.IO.File(path).Delete());
            viewModel.GetLocationCmd = new Command<Action<GpsLocation>>(found =>
            {
                var location = Locations.GetLastKnownLocation(LocationManager.GpsProvider);
                if (location != null)
                    found(ToGpsLocation(location));
            });
            viewModel.StartStopGpsCmd = new Command<bool>(on =>
            {
                if (on)
                    Locations.RequestLocationUpdates(LocationManager.GpsProvider, 5000, 5, this);
                else
                    Locations.RemoveUpdates(this);
            });
            viewModel.OpenLocSettingCmd = new Command(() => StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings)));
            GcmClient.Register(this, PushHandlerBroadcastReceiver.SENDER_IDS);

            var loaded = await viewModel.Initialization1();
            await viewModel.Initialization2();
            if (loaded)
                viewModel.Initialization3();
            await viewModel.AppLocationChangePermission();
        }

        private static GpsLocation ToGpsLocation(Location location)
        {
            return new GpsLocation { Latitude = location.Latitude, Longitude = location.Longitude, DateTime = DateTime.Now };
        }

        public void OnLocationChanged(Location location)
        {
            var gpsLocation = ToGpsLocation(location);
            MainViewModel.Instance.UpdateLocation(gpsLocation);
            MessagingCenter.Send(gpsLocation, "BackgroundTaskCompleted");
        }
    }
}
