/*
 * Event handlers for the chat page. They send typing notifications at a limited rate, scroll to
 * the newest activity, animate the chat management control around the personalize command, and
 * briefly highlight the location button while requesting a location.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XamarinMapExt.Models;

namespace SocialCam.Views {
	public partial class ChatPage {
		private static object _imagesLock = new object();

		private async void TypeMsgEntry_TextChanged_SendTyping (object sender, TextChangedEventArgs e)
		{
			// Unsubscribing during the waits stops keystrokes from starting overlapping runs, so a
			// notification goes out at most about once per 4.7 s while typing.
			typeMsgEntry.TextChanged -= TypeMsgEntry_TextChanged_SendTyping;
			await Task.Delay (700);

			if (!string.IsNullOrWhiteSpace (typeMsgEntry.Text)) {
				ViewModel.SendTyping ();
				await Task.Delay (4000);
			}
			typeMsgEntry.TextChanged += TypeMsgEntry_TextChanged_SendTyping;
		}

		private async void ScrollToTopActivity (int delay)
		{
			// Calls made while a scroll is pending are dropped; finally clears the flag even if
			// the scroll throws.
			if (isScrollCalled == true)
				return;

			isScrollCalled = true;

			try {
				  var topItem = selectedChat.Activities.LastOrDefault ();

				if (topItem != null) {
					await Task.Delay (delay);
					ActivityViewList.ScrollTo (topItem , ScrollToPosition.End, false);
				}
				topItem = null;
			} catch {
				
			} finally {
				isScrollCalled = false;
			}
		}

		async void btnPersonalize_Tapped(object sender, EventArgs e) {
			if (!ViewModel.IsChatPopup) {
				await ChatManagementCtrl.ScaleTo(0, 1, Easing.CubicInOut);
				ViewModel.PersonalizeCmd.Execute(sender);
				await ChatManagementCtrl.ScaleTo(1, 500);
			} else {
				await ChatManagementCtrl.ScaleTo(0, 500);
				ViewModel.PersonalizeCmd.Execute(sender);
				await ChatManagementCtrl.ScaleTo(1, 1, Easing.CubicInOut);
			}
		}

		private async void ShowCurrentLocation(object o, object o1) {
			Action<GpsLocation> action = ViewModel.SendLocation;
			var defaultColor = locBtnLbl.TextColor;
			locBtnLbl.TextColor = Color.Lime;
			// The command receives SendLocation as its callback.
			ViewModel.GetLocationCmd.Execute(action);
			await Task.Delay(200);
			locBtnLbl.TextColor = defaultColor;
		}
	}
}
