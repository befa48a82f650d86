/*
 * Code-behind for a view that, on iOS, shrinks its option grid, and pulses the location button on
 * tap before running the shared view model's location-settings command. The close button's tap
 * handling is supplied by the caller through AddCloseSwitch.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PersonalizeControl : ContentView
	{
		public PersonalizeControl()
		{
			InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Not awaited, so the 50 ms shrink to 80% runs while the constructor continues.
                OptionGrid.ScaleTo(0.8, 50, Easing.Linear);
                OptionGrid.Padding = new Thickness(0, 0, 0, 0);
            }

            LocSetBtn.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(async (obj) =>
                        {
                            // Grows to 115% and back, 50 ms each; the command runs only after both
                            // steps finish.
                            await LocSetBtn.ScaleTo(1.15, 50, Easing.CubicInOut);
                            await LocSetBtn.ScaleTo(1, 50, Easing.Linear);
                            ViewModels.MainViewModel.Instance.OpenLocSettingCmd.Execute(obj);
                        })
                });
		}



        internal void AddCloseSwitch(TapGestureRecognizer personalizeRecognizer)
        {
            // Each call adds another recognizer, so calling this twice attaches the handler twice.
            btnClose.GestureRecognizers.Add(personalizeRecognizer);
        }
    }
}
