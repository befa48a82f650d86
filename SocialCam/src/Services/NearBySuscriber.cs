using System;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Labs.Services.Geolocation;

namespace SocialCam.Services
{
    /// <summary>
    /// The near-by subscription of the view model: while subscribed it keeps the GPS on, so the
    /// location this phone tells the near-by users stays current; asleep, it leaves the GPS to
    /// whatever else needs it. It also answers, through the geolocator, whether the phone and the
    /// app may locate.
    /// </summary>
    public class NearBySuscriber : IDisposable
    {
        private readonly MainViewModel viewModel;

        public NearBySuscriber(MainViewModel viewModel)
        {
            this.viewModel = viewModel;
            IsSleeping = true;
        }

        /// <summary>
        /// True until Suscribe and again after Dispose.
        /// </summary>
        public bool IsSleeping { get; private set; }

        public void Suscribe()
        {
            IsSleeping = false;
            if (!viewModel.IsGpsON)
                viewModel.GpsSwitch(true);
        }

        /// <summary>
        /// Whether the location of the phone is switched on.
        /// </summary>
        public static bool DeviceLocationPrermission()
        {
            return DependencyService.Get<IGeolocator>().IsGeolocationEnabled;
        }

        /// <summary>
        /// Whether this app has a location provider to use.
        /// </summary>
        public bool AppLocPermission()
        {
            return DependencyService.Get<IGeolocator>().IsGeolocationAvailable;
        }

        public void Dispose()
        {
            IsSleeping = true;
        }
    }
}
