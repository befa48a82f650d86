/*
 * Manages group membership, location-permission status and image sharing for the main view model.
 * Group requests go through ProcessGroup. It packs a method name, the connection id, the
 * serialized group and the sender phone into JSON and sends it on "GroupChannel" only while the
 * client is connected, so it returns null otherwise. SessionGroupsOperations and ReconnectedGroups
 * rebuild SocialGroups from a copy of OnlyGroups. Expired groups are deleted on the server and
 * dropped locally, and the remaining groups are re-entered. Changes to bound collections and
 * properties are posted to the main thread. The image handlers add a new photo and then either
 * preview or upload it, and sharing uploads first when needed before sending to friends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;

using Xamarin.Forms;

using SocialCam.Models;
using SocialCam.Helpers;
using SocialCam.Services;
using Newtonsoft.Json;

using Xamarin.Forms.Labs.Services.Geolocation;
using System.Dynamic;

using SocialCam;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {

        /// <summary>
        /// Both permissions are read before the delay and published together on the main thread,
        /// and GPS is switched on only when both are granted and near-by sharing or broadcasting is
        /// active.
        /// </summary>
        public async Task AppLocationChangePermission()
        {
            bool deviceLocPer1 = NearBySuscriber.DeviceLocationPrermission();
            bool appLocPer1 = NearByChecker.AppLocPermission();
            await Task.Delay(301);
            Device.BeginInvokeOnMainThread(() =>
            {
                DeviceLocPer = deviceLocPer1;
                AppLocPer = appLocPer1;

                // The device check comes first, so when both permissions are off the message names
                // the device service rather than the app.
                if (!deviceLocPer1)
                    NearByGroup.Message = "Service is turned off in this device.";
                else if (!appLocPer1)
                    NearByGroup.Message = "Service is disabled for this app.";
                else
                    NearByGroup.Message = "is allowed for this app.";

                if (deviceLocPer1 && appLocPer1)
                {
                    if (AllowedNearBy || IsBroadCasting)
                    {
                        GpsSwitch(true);
                    }
                }
            });

        }

        /// <summary>
        /// A failed transaction stops broadcasting by executing BroadcastingCmd with the stop
        /// marker string; on success a toast is shown and the current location is sent.
        /// </summary>
        public async Task BroadcastingLocOperations(TransactionArgs ans)
        {
            if (!ans.IsSuccess)
            {
                BroadcastingCmd.Execute("#StopBroadcasting#");
                return;
            }
            else
            {
                DisplayInAppToastMessage("[You are broadcasting your location]", InfoType.broadcast, 7);
                SendUpdateLocOnMyBroadcast();
            }
        }

        public async Task UserDeleteSelectedGroup(GroupViewModel grp)
        {
            // A null answer means the client was not connected and is shown on the group; a
            // non-null unsuccessful answer leaves the group unchanged and silent.
            var ans = await ProcessGroup("DELETE", grp, null);
            if (ans == null)
            {
                grp.Message = "Connection Failed.";
                return;
            }

            if (ans.IsSuccess)
            {
                OnRemoveGroup(grp.ID.ToString());
            }
        }

        /// <summary>
        /// Being async void, callers cannot await the rebuild or see when WarnBeforeCapture runs.
        /// </summary>
        public async void SessionGroupsOperations()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                SocialGroups.Clear();
            });
            // Iterating a copy lets expired groups be removed from OnlyGroups inside the loop; the
            // foreach casts each entry, so every item must be a GroupViewModel.
            var ArrayGroups = new List<IChat>(OnlyGroups);
            foreach (GroupViewModel grp in ArrayGroups)
            {
                if (grp.IsExpired == true)
                {
                    // The delete result is ignored; the group is removed locally either way.
                    await ProcessGroup("DELETE", grp, null);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ProcessIChatOperation(grp, EntityOperation.REMOVE, false);
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SocialGroups.Add(grp);
                    });
                    // The rejoin request is sent without waiting for a reply, so the group is
                    // listed before the server answers.
                    Client.SendToServer("INGRP", grp.ID.ToString(), grp.LastId);
                }
            }
            WarnBeforeCapture();
        }

        public async void ReconnectedGroups()
        {
            // With no groups, the server is asked for this user's groups by phone and the loop is
            // skipped.
            if (OnlyGroups.Count() == 0)
            {
                GroupMessage = "You have no any group.";
                Client.SendToServer("GetMyGroups", MyInfo.FullPhone);
                WarnBeforeCapture();
                return;
            }

            var ArrayGroups = new List<IChat>(OnlyGroups);

            Device.BeginInvokeOnMainThread(() =>
            {
                SocialGroups.Clear();
            });
            foreach (GroupViewModel grp in ArrayGroups)
            {
                if (grp.IsExpired == true)
                {
                    await ProcessGroup("DELETE", grp, null);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ProcessIChatOperation(grp, EntityOperation.REMOVE, false);
                    });
                }
                else
                {
                    // Rejoin passes LastId as Arg1: null keeps the group with a failure message,
                    // success marks it online, and a rejection removes it locally.
                    var result = await ProcessGroup("INGRP", grp, grp.LastId);

                    if (result == null)
                    {
                        grp.Message = "Connection Failed.";
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SocialGroups.Add(grp);
                        });
                    }
                    else if (result.IsSuccess)
                    {
                        grp.IsOnline = true;
                        grp.Message = "In";
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SocialGroups.Add(grp);
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ProcessIChatOperation(grp, EntityOperation.REMOVE, false);
                        });
                    }
                }
            }
            WarnBeforeCapture();
        }

        public async Task<TransactionArgs> ProcessGroup(string Method, GroupViewModel grp, string arg1 = null)
        {
            // IsProcessing is cleared again before returning, including when the request was
            // skipped for lack of a connection.
            IsProcessing = true;

            TransactionArgs ans = null;
            // The anonymous object's member names become the JSON property names the channel
            // receives.
            var strDataToSend = JsonConvert.SerializeObject(new
            {
                Method = Method,
                CID = MyInfo.MyConnectionId,
                Data = grp.SerializeObject(true),
                Sender = MyInfo.FullPhone,
                Arg1 = arg1
            });

            if (Client.IsConnected)
                ans = await Client.SendToServer<TransactionArgs>("GroupChannel", strDataToSend);

            IsProcessing = false;
            return ans;
        }

        public async void SharingProcessStarted(ImageViewModel thisImage, bool showPreviewBtns)
        {
            if (thisImage != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CurrentSocialImage = thisImage;
                });
            }

            // After the current image is posted, overlap and preview lock are enabled,
            // preview-button visibility is set, and navigation to "GalleryPage" is requested.
            await Task.Delay(50);
            EnableOverlapMode = true;
            LockPreview = true;

            ShowCamPreviewBtn = showPreviewBtns;

            OnViewChangeRequest.Invoke("GalleryPage");
        }

        public async void OnImageTakenByMe(ImageViewModel newImage)
        {
            // latestTaken is recorded before the delays, at the moment the image arrives.
            latestTaken = DateTime.Now;
            try
            {
                await Task.Delay(50);
                Add_New_SocialImage(newImage, true);
                await Task.Delay(50);

                // ShowPreviewPersist chooses between opening a preview and uploading right away;
                // on Windows or UWP a short "Saved" toast comes before the upload.
                if (ShowPreviewPersist)
                    OpenPreview(newImage, true);
                else
                {
                    if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == "UWP")
                        DisplayInAppToastMessage("Saved", InfoType.save, 1);
                    StartUploadProcess(newImage);
                }
            }
            catch
            {
                // Any exception while adding, previewing or starting the upload becomes this
                // generic toast.
                DisplayInAppToastMessage("Ops, Something wrong happened.", InfoType.imp, 5);
            }
        }

        public async void OnSharingSelectedImage(ImageViewModel newImage)
        {
            newImage.RecivedByText = "Sh...";
            // The upload runs only when no URL exists yet, and the URL is checked again afterwards
            // to detect a failed upload.
            if (string.IsNullOrWhiteSpace(newImage.URL))
                await ResizeAndUpload(newImage, true);
            if (string.IsNullOrWhiteSpace(newImage.URL))
            {
                newImage.RecivedByText = string.Format("Sorry, problem sharing the image.");
            }
            else
            {
                newImage.RecivedByText = "Shared with...";
                // The URL is added only if not already present, so sharing the same image twice
                // adds no duplicate entry.
                if (!DevicePathToUrlMap.Contains(newImage.URL, true))
                    DevicePathToUrlMap.Add(newImage.URL, newImage.DevicePath);

                SendImageToFriends(newImage);
            }
            // IsBusy is cleared whether sharing succeeded or failed.
            newImage.IsBusy = false;
        }

    }
}
