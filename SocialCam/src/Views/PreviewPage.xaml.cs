/*
 * Xamarin.Forms page that resets its pinch preview to the default view whenever it disappears, and
 * passes back-button presses to a delegate.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class PreviewPage : ContentPage
	{
		BackBtnDelegate backBtnDelegate;
		public PreviewPage ()
		{
			InitializeComponent ();
			this.Disappearing += PreviewPage_Disappearing;
		}
		void PreviewPage_Disappearing (object sender, EventArgs e)
		{
			previewPinch.SetDefaultViewCmd.Execute ("jjj");
		}
		public PreviewPage(BackBtnDelegate backBtnDelegate) : this()
		{
			this.backBtnDelegate = backBtnDelegate;
		}
		protected override bool OnBackButtonPressed ()
		{
			base.OnBackButtonPressed ();
			// The page name tells the delegate which page sent the press.
			backBtnDelegate ("PreviewPage");
			// Returning true marks the press as handled.
			return true;
		}
	}
}
