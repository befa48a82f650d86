/*
 * Handles the map page's button taps: after a confirmation, unsubscribing the user behind the
 * current pin; dropping a temporary pin at the visible map centre, labelled by reverse geocoding;
 * and recentring the map on a typed address. Each handler plays a short press animation on the
 * tapped control through DoAnimate.
 */
#region Using Directives

using SocialCam.ViewModels;
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using Xamarin.Forms.Maps;
using XamarinMapExt;

#endregion

namespace SocialCam.Views
{
    public partial class MapPage : ContentPage
    {
        async void Handle_Clicked(object sender, System.EventArgs e)
        {
            DoAnimate(sender as View);
            if (await DisplayAlert("Unsubscribe", $"Are you sure to remove {currentPin.Title}?", "Yes", "No"))
            {
                await ViewModel.UnsubscribeThisUser(currentPin.Id);
            }
        }
        
        async void MyButton_Clicked(object sender, System.EventArgs e)
        {
            var thisPinPostion = MyMap.VisibleRegion.Center;
            
            var possibleAddresses = await geoCoder.GetAddressesForPositionAsync(thisPinPostion);

            // A null or empty geocoder result labels the pin "Unknown".
            var address = possibleAddresses?.FirstOrDefault() ?? "Unknown";

            var thisPin = new Pin
            {
                Label = address,
                Position = thisPinPostion,
                Type = PinType.Place,
            };
            
            MyMap.Pins.Add(thisPin);
            ViewModel.DisplayInAppToastMessage("Tap the new pin...", InfoType.info);

            // Returning false makes the timer fire only once, 30 seconds later, and Pins.Clear
            // then removes every pin on the map, not just this one.
            Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                MyMap.Pins.Clear();
                thisPin = null;
                return false;
            });

            DoAnimate(sender as View);
        }


        async void GoTo_Clicked(object sender, System.EventArgs e)
        {
            DoAnimate(sender as View);
            // Blank or whitespace-only input skips geocoding entirely, and an address with no
            // position found leaves the map where it is.
            if (!string.IsNullOrWhiteSpace(EntryLocation.Text))
            {
                var locationPositons = await geoCoder.GetPositionsForAddressAsync(EntryLocation.Text);
                if (!locationPositons.Any())
                    return;
                // When several positions match, the first is used.
                var location = locationPositons.FirstOrDefault();
                TappedUser(sender, new TappedEventArgs(currentPin));
                MyMap.MapCenter = location;
            }
        }


        /// <summary>
        /// Shrinks the view to the given scale over TimeMili milliseconds, then restores full size
        /// in 25 milliseconds, on the main thread. Any exception is swallowed, including one from a
        /// null view when the sender is not a View.
        /// </summary>
        void DoAnimate(View view, double scale=0.9, uint TimeMili = 25)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await view.ScaleTo(scale, TimeMili, Easing.CubicInOut);
                    await view.ScaleTo(1, 25, Easing.Linear);
                }
                catch { }
            });
        }
    }
}
