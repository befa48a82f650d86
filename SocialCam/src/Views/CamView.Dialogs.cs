/*
 * Shows confirmation dialogs and animates the personalize panel for the camera page.
 * Instance_DisplayMessage_New picks a Yes/No alert by the message object's runtime type and, on
 * Yes, calls the matching view-model command or method. DisplayMessage objects are passed on to
 * Instance_DisplayMessage, which chooses an alert or an action sheet from CallingMethod.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using SocialCam.Models;
using SocialCam.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SocialCam.Views
{
    public partial class CamView : ContentPage
    {
		private async void Instance_DisplayMessage(DisplayMessage objMsg)
		{
			var neverAskMeAgainStr = "Never ask me again.";
			string result;
			switch(objMsg.CallingMethod) {
			case "BUTTON":
				// DisplayAlert returns a bool, so ToString gives "True" or "False"; this is why
				// the check below also accepts "True".
				result = (await DisplayAlert(objMsg.Title, objMsg.Message, "Yes", "No")).ToString();
				break;
			case "STARTUP" : 
				// The action sheet returns the text of the tapped button, so "Yes" or the
				// never-ask string can be compared directly.
				result = await DisplayActionSheet(objMsg.Title + objMsg.Message, "Yes", "No", neverAskMeAgainStr);
				break;
			default:
				// Any other CallingMethod shows no dialog and does nothing.
				return;
			}
			if(objMsg.CalledBy == "AddSocialCamGrpCmd")
			{
				if(result == "Yes" || result == "True")
					ViewModel.AddSocialCamGrpCmd.Execute("Yes");
				else if (result == neverAskMeAgainStr)
                	DependencyService.Get<IPreference>().UpdateLocalSetting("NeverAskForSocialCamGrp", true.ToString());    
			}
		}
		
		private async void Instance_DisplayMessage_New(object obj)
		{
			if(obj is SetProfilePicM)
			{
				string _msg = "Set this profile picture ?";
				
				if(await DisplayAlert ("Profile Picture", _msg, "Yes", "No")) {
					ViewModel.SetProfilePic(true);
				}
			}
			else if(obj is DeleteIchat)
			{
				DeleteIchat delicFriends = obj as DeleteIchat;
				
				string _msg = string.Format("Do you want to clear {0}?", delicFriends.Title);
	
				if(await DisplayAlert ("Clear Activity", _msg, "Yes", "No"))
					ViewModel.DeleteEntityCmd.Execute(true);
			}
			else if(obj is GroupViewModel)
			{
				var vm = (obj as GroupViewModel);

                string _msg = string.Format("Do you want to delete {0}?", vm.GroupName);
				
				if(await DisplayAlert ("Delete Group", _msg, "Yes", "No"))
					await ViewModel.DeleteGroup(vm);
			}
			else if(obj is ImageViewModel)
			{
				
				var vm = (obj as ImageViewModel);
                string _msg = "Do you want to delete this image ?";
				
				if(await DisplayAlert ("Delete Image", _msg, "Yes", "No"))
					ViewModel.DeleteThisImage(vm);
				
				// Clears the preview lock whether or not the delete was confirmed.
				ViewModel.LockPreview = false;
			}
            else if (obj is DisplayMessage)
            {
                Instance_DisplayMessage(obj as DisplayMessage);
            }
		}
		
		async void QuitCammy()
		{
			string _msg =
				string.Format ("Minimize to continue sharing.{0}Do you want to quit?", Environment.NewLine);

			var result = await DisplayAlert ("You are sharing your location.", _msg, "Yes", "No");
			
			if(result)
				backBtnDelegate.Invoke("CamView");
		}

        async void ScrollGrid(object obj, EventArgs args)
        {
			// Outside the popup the panel shrinks almost at once and grows back over 500 ms;
			// inside the popup the timing is reversed.
			if(!ViewModel.IsCamPopup)
			{
				await PersonalizeCtrl.ScaleTo(0, 1, Easing.CubicInOut);
				ViewModel.PersonalizeCmd.Execute(obj);
				await PersonalizeCtrl.ScaleTo(1, 500, Easing.Linear);
			}
			else {
				await PersonalizeCtrl.ScaleTo(0, 500, Easing.Linear);
				ViewModel.PersonalizeCmd.Execute(obj);
				await PersonalizeCtrl.ScaleTo(1, 1, Easing.CubicInOut);
			}
			
        }
    }
}
