using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SocialCam.ViewModels;

namespace SocialCam.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : ContentPage
	{
		MainViewModel ViewModel;
		BackBtnDelegate backBtnDelegate;
		private MainPage()
		{
			InitializeComponent ();
			Appearing += MainPage_Appearing;
			Disappearing += MainPage_Disappearing;
		}
		/// <summary>
		/// Chains to the private constructor, so the XAML loads before the shared view model is
		/// bound.
		/// </summary>
		public MainPage(BackBtnDelegate backBtnDelegate) : this()
		{
			this.backBtnDelegate = backBtnDelegate;
			ViewModel = MainViewModel.Instance;
			BindingContext = ViewModel;
		}
		protected override bool OnBackButtonPressed()
		{
			base.OnBackButtonPressed ();
			if (ViewModel.IsBroadCasting) {
				var msg = string.Format("You are doing live updates.{0}Either turn off live updates or minimize the app.",Environment.NewLine);
				ViewModel.DisplayInAppToastMessage(msg, InfoType.info, 5); 
				// must return true for overrider of android back key will not work.
				return true; 
			}
			//  Until we know, what is the right way to exit the app, we are doing double back key exit
			if (ViewModel.IsDirty ()) {
				// Clearing the flag makes the next back press skip this branch and exit.
				ViewModel.ClearDirty ();
				ViewModel.ToastMessageCommand.Execute ("Press back again to exit.");
				return true;  // will sit here as app will try to navigate back
			}

			// Tell the host which page is exiting; returning false then leaves back handling to
			// the platform.
			backBtnDelegate.Invoke ("MainPage");
			return false;

		}
		void MainPage_Disappearing (object sender, EventArgs e)
		{
		}
		void MainPage_Appearing (object sender, EventArgs e)
		{
		}
	}
}
