/*
 * Handles the group and picture commands of the main view model. Group commands validate the
 * NewGroup form and call ProcessGroup with "ENTER"; on success the returned group is added through
 * ProcessIChatOperation. Removing a group, and adding the shared SocialCamGrp, go through
 * ConfirmationBoxObj first when a page has set it. Picture handlers get images through
 * DependencyService's IMediaPicker and ISelectSavePicture and hand them to OnImageTakenByMe or
 * Add_New_SocialImage. They toggle EnableTouch, LockPreview and camera state around Task.Delay
 * pauses, so view changes can run before the next step.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    using SocialCam.Models;
    using Xamarin.Forms.Labs.Services.Media;

    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// "saveCmd" enters the group of the form; any other parameter opens or closes the form.
        /// </summary>
        public ICommand EnterGroupCmd
        {
            get
            {
                // Each read of the property builds a new Command over the handler; no instance is
                // cached.
                return new Command(OnEnterGroup);
            }
        }

        /// <summary>
        /// The group of the tile (GroupBox) is deleted, or left when it is someone else's.
        /// </summary>
        public ICommand RemoveGroupCmd
        {
            get
            {
                return new Command(OnDeleteGroup);
            }
        }

        /// <summary>
        /// "BUTTON" or "STARTUP" asks the page to confirm; its "Yes" joins the Social Camera Group.
        /// </summary>
        public ICommand AddSocialCamGrpCmd
        {
            get
            {
                return new Command(OnAddGroup);
            }
        }

        private async void OnEnterGroup(object obj)
	{
	    // This text stays as the prompt when the call only opens or closes the form.
	    NewGroup.Message = "Group name and pass key are required to enter in the group.";
	    
	    // A null or other parameter skips validation and goes straight to clearing the fields and
	    // toggling the form.
	    if (obj != null && obj.ToString().Equals("saveCmd"))
	    {
		// The trimmed values are stored back, so the checks and the server request both use them.
		NewGroup.GroupName = NewGroup.GroupName.Trim();
		NewGroup.GroupKey = NewGroup.GroupKey.Trim();

		if (string.IsNullOrWhiteSpace(NewGroup.GroupName)
		    || string.IsNullOrWhiteSpace(NewGroup.GroupKey))
		{
		    const string errMsg = "Group name or Pass key cannot be empty.";
		    ToastMessageCommand.Execute(errMsg);
		    NewGroup.Message = errMsg;
		    return;
		}

		else if (NewGroup.GroupName.Length < 4 || NewGroup.GroupName.Length > 12)
		{
		    const string errMsg = "The characters cannot be less than four or greater than 12 in group name.";
		    ToastMessageCommand.Execute(errMsg);
		    NewGroup.Message = errMsg;
		    return;
		}

		else if (SocialGroups.Any(g => g.GroupName.ToUpper() == NewGroup.GroupName.Trim().ToUpper()))
		{
		    const string errMsg = "You are alread in this group.";
		    ToastMessageCommand.Execute(errMsg);
		    NewGroup.Message = errMsg;
		    return;
		}

		NewGroup.Message = "Checking Group...";

		TransactionArgs result = await ProcessGroup("ENTER", NewGroup);

		// A null result means no server answer; on a failure the form stays open, only the key is
		// cleared and result.Region is shown as the message.
		if (result == null)
		{
		    NewGroup.Message = "Server Busy. Try Later.";
		    return;
		}
		else if (result.IsSuccess)
		{
		    // result.Obj is parsed as a GroupViewModel, and CreatedOn is made local before the
		    // group is added as enabled and online. Replacing NewGroup resets the bound entries,
		    // and the toggle below then closes the form.
		    var g = JsonConvert.DeserializeObject<GroupViewModel>(result.Obj.ToString());
		    g.IsEnabled = true;
		    g.CreatedOn = g.CreatedOn.ToLocalTime();
		    g.Message = "In";
		    g.IsOnline = true;
		    ProcessIChatOperation(g, EntityOperation.ADD, false);
		    NewGroup = new GroupViewModel(DisplayType.Regular);
		}
		else
		{
		    NewGroup.GroupKey = "";
		    NewGroup.Message = result.Region;
		    return;
		}
	    }

	    NewGroup.GroupName = "";
	    NewGroup.GroupKey = "";

	    // Both flags flip on every path that reaches here, so the form and frame change visibility
	    // together.
	    IsEnterGroupVisible = !IsEnterGroupVisible;
	    IsFrameVisible = !IsFrameVisible;
	}

	async void OnDeleteGroup(object obj)
	{
	    GroupViewModel group = obj as GroupViewModel;

	    // While a confirmation callback is set, a group that is not expired is passed to the page
	    // instead of being deleted here. An expired group, or no callback, goes straight to
	    // DeleteGroup.
	    if (ConfirmationBoxObj != null && !group.IsExpired)
	    {
		ConfirmationBoxObj.Invoke(group);
		return;
	    }

	    await DeleteGroup(group);
	}

	async void OnAddGroup(object obj)
	{
	    // "BUTTON" and "STARTUP" only raise the prompt, with CallingMethod and CalledBy naming
	    // where it came from. The page's "Yes" arrives as a separate run of this command.
	    if (obj.ToString().Equals("BUTTON") || obj.ToString().Equals("STARTUP"))
	    {
		if (ConfirmationBoxObj != null)
		{
		    ConfirmationBoxObj.Invoke(new DisplayMessage
		    {
			Title = "Add Group: SocialCamGrp? ",
			Message = "You share & receive pictures on this group.",
			CallingMethod = obj.ToString(),
			CalledBy = "AddSocialCamGrpCmd"
		    });
		}
	    }
	    else if (obj.ToString().Equals("Yes"))
	    {
		GroupViewModel socialCamGrp = new GroupViewModel(DisplayType.Regular)
		{
		    ID = Guid.Parse(SystemConstants.SocialCamGrpId),
		    GroupName = "SocialCamGrp",
		    GroupKey = "0000",
		    CreatedBy = "IxdeLio",
		    IsEnabled = true,
		    Expire = int.MaxValue,
		    CreatedOn = DateTime.Parse("2016-09-24T07:00:00-05:00")
		};

		// The group is listed before the server replies. On failure it stays in the list, but
		// disabled and marked "Busy right now."
		if (NoSocialCamGrp)
		{
		    ProcessIChatOperation(socialCamGrp, EntityOperation.ADD, false);
		    TransactionArgs result = await ProcessGroup("ENTER", socialCamGrp);

		    if (result != null && result.IsSuccess)
		    {
			socialCamGrp.Message = "In";
			socialCamGrp.IsOnline = true;
		    }
		    else
		    {
			socialCamGrp.IsEnabled = false;
			socialCamGrp.Message = "Busy right now.";
		    }
		}
	    }
	}

	async void OnDeleteFromPreview(object para)
	{
	    // Touch is blocked during the DISCARD view change, and the 500 ms wait lets that change
	    // run before the image is removed.
	    EnableTouch = false;
	    OnViewChangeRequest.Invoke(DISCARD);

	    await Task.Delay(500);
	    DeleteThisImage(CurrentSocialImage);

	    EnableTouch = true;
	}

	async void OnCamOff(object para)
	{
	    // When the preview is already unlocked and showing its button, there is nothing to turn
	    // off.
	    if (LockPreview && ShowCamPreviewBtn)
		return;

	    EnableTouch = false;
	    LockPreview = false;
	    ShowCamPreviewBtn = true;

	    // Overlap mode flips after 50 ms, and only when there is a current image.
	    if (CurrentImage != null)
	    {
		await Task.Delay(50);
		EnableOverlapMode = !EnableOverlapMode;
	    }

	    EnableTouch = true;
	}

	async void GotToCamera(object para)
	{
	    // A persisted camera stream is turned off through CamOffCmd and given 500 ms before the
	    // picker uses the camera.
	    if (IsCamOnPersist)
	    {
		CamOffCmd.Execute(null);
		await Task.Delay(500);
	    }
	    
	    mediaPicker = DependencyService.Get<IMediaPicker>();

	    try
	    {
		var mediaFile = await mediaPicker.TakePhotoAsync(new CameraMediaStorageOptions
		{
		    DefaultCamera = CameraDevice.Rear,
		    MaxPixelDimension = 200
		});

		ImageViewModel image = await DependencyService.Get<ISelectSavePicture>().ProcessImage(mediaFile, ME, true);

		if (image != null)
		{
		    // With a null parameter the photo is a normal capture. "CalledByChat" adds it to the
		    // list and marks it for multi-select; any other value drops the processed image.
		    if (para == null)
		    {
			OnImageTakenByMe(image);
		    }
		    else if (para.ToString().Equals("CalledByChat"))
		    {
			Add_New_SocialImage(image, true);
			image.IsOnMultiSelect = true;

			if (!IsGalleryVisible)
			    IsGalleryVisible = true;
		    }
		}
		else
		{
		    DisplayInAppToastMessage("Ops, Something wrong happened.", InfoType.imp, 5);
		}
	    }
	    catch (TaskCanceledException)
	    {
	    }
	    catch
	    {
		// Cancelling the picker is silent; any other exception shows this toast.
		DisplayInAppToastMessage("Ops, Something wrong happened.", InfoType.imp, 5);
	    }
	}

	async void GoToGallery(object para)
	{
	    bool cameraClosed = false;

	    try
	    {
		List<MediaFile> selectedFiles = null;

		// Windows and UWP allow a multiple selection; other platforms build a one-item list from
		// SelectPhotoAsync.
		if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == "UWP")
		{
		    selectedFiles = await DependencyService.Get<ISelectSavePicture>().SelectMultipleFiles();
		}
		else
		{
		    // The camera is reopened in finally only when it was closed here, tracked by cameraClosed.
		    if (IsCamOnPersist && lblCamera == OFF_CAMERA)
		    {
			CloseCameraStream.Execute("");
			await Task.Delay(500);
			cameraClosed = true;
		    }

		    mediaPicker = DependencyService.Get<IMediaPicker>();

		    selectedFiles = new List<MediaFile> { await mediaPicker.SelectPhotoAsync(new CameraMediaStorageOptions()) };
		}

		LockPreview = false;
		// Only a single pick passes true to Add_New_SocialImage and warns about a duplicate; in a
		// multiple pick, duplicates are skipped silently.
		bool isSinglePick = selectedFiles.Count == 1;

		foreach (MediaFile file in selectedFiles)
		{
		    // Images already in the list are found by path and reused without being processed
		    // again.
		    ImageViewModel inProcessImage = IsExistsImageVM(file.Path);

		    if (inProcessImage == null)
		    {
			inProcessImage = await DependencyService.Get<ISelectSavePicture>().ProcessImage(file, ME, false);
			if (inProcessImage == null)
			{
			    DisplayInAppToastMessage("Ops, Something wrong happened.", InfoType.imp, 5);
			    continue;
			}
			inProcessImage.URL = DevicePathToUrlMap.GetKey(inProcessImage.DevicePath);

			Add_New_SocialImage(inProcessImage, isSinglePick);
		    }
		    else if (isSinglePick)
		    {
			Device.BeginInvokeOnMainThread(() =>
			{
			    DisplayInAppToastMessage("This image is already in the list, fool.", InfoType.imp, 5);
			});
		    }

		    // This applies to both new and already listed images.
		    if (para != null && para.ToString().Equals("CalledByChat"))
		    {
			inProcessImage.IsOnMultiSelect = true;

			if (!IsGalleryVisible)
			    IsGalleryVisible = true;
		    }
		}
	    }
	    catch (TaskCanceledException)
	    {
	    }
	    catch
	    {
		DisplayInAppToastMessage("Ops, Something wrong happened.", InfoType.imp, 5);
	    }
	    finally
	    {
		// The camera is reopened on the main thread, and only when this call closed it.
		if (cameraClosed)
		{
		    Device.BeginInvokeOnMainThread(() => 
		    {
			// CODE TO OPEN THE CAMERAVIEW
			OpenCameraStream.Execute("");
		    });
		}
	    }
	}

	async void OnDeleteBtnClicked(object obj)
	{
	    try
	    {
		// The list's own instance is found by DevicePath. IsRemoved is set 33 ms before removal so
		// the view can react. When the removed image was current, the preview unlocks and the
		// first remaining image, or null if none remain, becomes current. Exceptions are
		// swallowed.
		ImageViewModel inProcessImage = IsExistsImageVM((obj as ImageViewModel).DevicePath);

		if (inProcessImage != null)
		{
		    inProcessImage.IsRemoved = true;

		    await Task.Delay(33);

		    SocialImages.Remove(inProcessImage);

		    if (inProcessImage == CurrentSocialImage)
		    {
			LockPreview = false;
			CurrentSocialImage = SocialImages.FirstOrDefault();
		    }
		}
	    }
	    catch
	    {

	    }
	}
    }
}
