/*
 * Holds the camera, image-preview and SignalR hub parts of the shared MainViewModel singleton that
 * the views bind to. Views fill the command properties for opening and closing the stream,
 * deleting files, resetting zoom and switching cameras, and the view model invokes them. The
 * commands it builds itself turn EnableTouch off and back on around their work, so bound controls
 * refuse repeat taps. SIGNALR_HUB_ON creates the static Client, maps each hub method to a handler,
 * and routes connection state changes through Instance to OnStateChanged. That sets IsConnected,
 * which refreshes the connection id and rejoins groups after a reconnect. Preview, swipe, delete
 * and save all update SocialImages and CurrentSocialImage.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SocialCam.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region We use Command to make sure its own thread is free for UI purpose
        /// <summary>
        /// Removes an image everywhere it is tracked. It flags the image as removed, deletes its
        /// file through the view-supplied DeleteFileCommand, and drops it from SocialImages and the
        /// URL map. The preview moves to the last remaining image, or to null when the collection
        /// is now empty. Any exception is shown as a toast rather than thrown.
        /// </summary>
        public void DeleteThisImage(ImageViewModel delImage)
        {
            try
            {
                delImage.IsRemoved = true;
                DeleteFileCommand.Execute(delImage.DevicePath);
                SocialImages.Remove(delImage);
                LockPreview = false;
                CurrentSocialImage = SocialImages.LastOrDefault();
                DevicePathToUrlMap.Remove(delImage.URL, true);

                // A zoomed view is reset through the command the view supplies, so the image shown
                // next does not keep the previous zoom.
                if (IsZoomed && MakeDefaultViewCmd != null)
                {
                    MakeDefaultViewCmd.Execute("FromVM");
                }
                if (Device.RuntimePlatform != "Windows" && Device.RuntimePlatform != "UWP")
                    ToastMessageCommand.Execute("Deleted");
            }
            catch (Exception Ex)
            {
                ToastMessageCommand.Execute(Ex.Message);
            }
        }



        #region PreviewMode
        /// <summary>
        /// These backing stores are private auto-properties. The public wrappers compare before
        /// assigning, so PropertyChanged fires only on a real change.
        /// </summary>
        bool showPreviewPersist { get; set; }
        public bool ShowPreviewPersist
        {
            get { return showPreviewPersist; }
            set
            {
                if (showPreviewPersist != value)
                {
                    showPreviewPersist = value;
                    RaisePropertyChanged();
                    // Saves the value as the local setting "ShowPreview" in its bool string form
                    // ("True" or "False"); the write happens only when the value changes.
                    DependencyService.Get<IPreference>().UpdateLocalSetting("ShowPreview", showPreviewPersist.ToString());
                }
            }

        }
      
        bool lockPreview { get; set; }
        public bool LockPreview
        {
            get { return lockPreview; }
            set
            {
                if (lockPreview != value)
                {
                    lockPreview = value;
                    RaisePropertyChanged();
                }
            }
        }
        bool showcamPreviewBtn { get; set; }
        public bool ShowCamPreviewBtn
        {
            get { return showcamPreviewBtn; }
            set
            {
                if (showcamPreviewBtn != value)
                {
                    showcamPreviewBtn = value;
                    RaisePropertyChanged();
                }
            }
        }
        public void ClosePreview()
        {
            LockPreview = false;
            EnableOverlapMode = false;
        }

        /// <summary>
        /// Locks the preview and shows the given image with or without its buttons. It then turns
        /// overlap mode on and asks the view, if it set a handler, to switch to "Preview". Errors
        /// go to a toast.
        /// </summary>
        public async void OpenPreview(ImageViewModel thisImage, bool showPreviewBtns)
        {
            try
            {
                LockPreview = true;

                CurrentSocialImage = thisImage;
                ShowCamPreviewBtn = showPreviewBtns;
                EnableOverlapMode = true;
                OnViewChangeRequest?.Invoke("Preview");
            }
            catch (Exception Ex)
            {
                 ToastMessageCommand.Execute(Ex.Message);
            }
        }


        /// <summary>
        /// Each read of these command properties builds a new Command whose CanExecute follows
        /// EnableTouch. The body clears EnableTouch while it runs, so further taps are rejected
        /// until it is restored.
        /// </summary>
        public ICommand ClosePreviewModeCmd
        {
            get
            {
                return new Command(obj =>
                {
                    EnableTouch = false;
                    OnViewChangeRequest.Invoke("");
                    EnableTouch = true;
                }, obj => EnableTouch);
            }
        }
        public ICommand DeleteFrmPreviewCmd
        {
            get
            {
                return new Command(OnDeleteFromPreview);
            }
        }

        public ICommand ShareFrmPreviewCmd
        {
            get
            {
                return new Command(obj =>
                {
                    EnableTouch = false;
                    OnViewChangeRequest.Invoke("");
                    OnShareCurrentSocialImage();
                    EnableTouch = true;
                }, obj => EnableTouch);
            }
        }
        #endregion


        public bool EnableOverlapMode
        {
            get { return enableOverlapMode; }
            set
            {
                if (enableOverlapMode != value)
                {
                    enableOverlapMode = value;
                    RaisePropertyChanged();
                }
            }
        }
        public ICommand SetOverlapModeCmd
        {
            get
            {
                return new Command(async obj =>
                {
                    EnableOverlapMode = !EnableOverlapMode;
                },
                obj => EnableTouch);
            }
        }

        /// <summary>
        /// Moves CurrentSocialImage one step through SocialImages with wrap-around. With 3 images,
        /// index 0 and "Right" give -1, which wraps to 2. Index 2 and any other non-null parameter
        /// give 3, which wraps to 0.
        /// </summary>
        public ICommand SwipePicLeftRightCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (obj == null)
                        return;
                    EnableTouch = false;
                    var current = CurrentSocialImage;
                    if (current != null)
                    {
                        // If the current image is no longer in the collection, IndexOf returns -1.
                        // "Right" then lands on the last image and any other direction on the
                        // first.
                        var Indx = SocialImages.IndexOf(current);
                        if (obj.ToString() == "Right") //"previous
                        {
                            Indx = Indx - 1;
                        }
                        else //swiping-left
                        {
                            Indx = Indx + 1;
                        }
                        if (Indx < 0)
                        {
                            Indx = SocialImages.Count - 1;
                        }
                        else if (Indx >= SocialImages.Count)
                        {
                            Indx = 0;
                        }
                        CurrentSocialImage = SocialImages[Indx];
                        LockPreview = false;
                    }
                    EnableTouch = true;
                }, obj => EnableTouch);
            }
        }

        /// <summary>
        /// Callback the view sets to switch pages by name. This file requests "Preview" and
        /// "ChatPage", and an empty name when leaving the preview.
        /// </summary>
        public OnViewChangedDelegate OnViewChangeRequest { get; set; }
        public ICommand GoToIchatCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (obj == null)
                        return;
                    EnableTouch = false;
                    var Id = obj.ToString();
                    // An existing group or chat with this id is preferred. Only if none exists is
                    // a nearby user with that id used to start one. An id found in neither list
                    // changes nothing.
                    var chat = AllGroupsAndUsers.FirstOrDefault(g => g.Id == Id);
                    if (chat != null)
                    {
                        SelectedEntity = chat;
                        OnViewChangeRequest.Invoke("ChatPage");
                    }
                    else if (NearByUsers.FirstOrDefault(u => u.Id == Id) is MyInfoViewModel friend)
                    {
                        // No chat with this friend yet: made (and selected) as the contact search
                        // does, on the UI thread ahead of the page change.
                        FigureOutSC(friend.MyInfo.MyContact);
                        OnViewChangeRequest.Invoke("ChatPage");
                    }
                    EnableTouch = true;
                }, obj => EnableTouch);
            }
        }
        public ICommand TakePictureCmd
        {
            get
            {
                return new Command(GotToCamera);
            }
        }
        public ICommand SelectPictureCmd
        {
            get
            {
                return new Command(GoToGallery);
            }
        }
        public ICommand RemoveImageCmd
        {
            get
            {
                return new Command(OnDeleteBtnClicked);
            }
        }

        /// <summary>
        /// Reference time for the inactivity check in the auto-off timer below.
        /// </summary>
        DateTime latestTaken { get; set; }
        /// <summary>
        /// Starts at most one repeating timer, guarded by isTimerRunning, that fires every
        /// defaultTimer minutes. Unless remote control is on, each tick checks whether more than
        /// defaultTimer minutes have passed since latestTaken. If so, it turns the camera off,
        /// clears the guard and returns false to stop the timer; otherwise it returns true to keep
        /// running. With defaultTimer 5 and latestTaken 7 minutes ago, the next tick turns the
        /// camera off.
        /// </summary>
        internal void CamOn_CheckTimer()
        {
            if (!isTimerRunning)
            {
                isTimerRunning = true;
                Device.StartTimer(TimeSpan.FromMinutes(defaultTimer), () =>
                {
                    if (!IsRemoteControlOn)
                        if (DateTime.Now.Subtract(latestTaken).TotalMinutes > defaultTimer)
                        {
                            // CamOffCmd toggles, so it is run only while the camera is on, to make
                            // sure it switches off and not on.
                            if (IsCamOnPersist)
                                CamOffCmd.Execute(null);
                            isTimerRunning = false;
                            return false;
                        }
                    return true;
                });
            }
        }

        public bool IsCamOnPersist
        {
            get
            {
                return isCamOnPersist;
            }
            set
            {
                if (isCamOnPersist != value)
                {
                    isCamOnPersist = value;
                    RaisePropertyChanged();
                }
            }
        }
        public string LblCamera
        {
            get { return lblCamera; }
            set { lblCamera = value; RaisePropertyChanged(); }
        }
        /// <summary>
        /// Toggles the camera and does nothing while the label shows NO_CAMERA. Turning on clears
        /// the message, opens the stream, sets the label to OFF_CAMERA and starts the auto-off
        /// timer. Turning off shows a message, closes the stream and sets the label to ON_CAMERA.
        /// Exceptions are discarded.
        /// </summary>
        public ICommand CamOffCmd
        {
            get
            {
                return new Command((obj) =>
                {
                    try
                    {
                        if (LblCamera == NO_CAMERA)
                            return;
                        IsCamOnPersist = !IsCamOnPersist;
                        if (IsCamOnPersist)
                        {
                            CamMessage = string.Empty;
                            OpenCameraStream.Execute("");
                            LblCamera = OFF_CAMERA;
                            CamOn_CheckTimer();
                        }
                        else
                        {
                            CamMessage = "The camera has been turned off." + Environment.NewLine + "Tap below to use it.";
                            CloseCameraStream.Execute("");
                            LblCamera = ON_CAMERA;
                        }
                    }
                    catch { }
                });
            }
        }
        /// <summary>
        /// Assigned by the view and invoked from here, for example by CamOffCmd and
        /// DeleteThisImage.
        /// </summary>
        public ICommand CloseCameraStream { get; set; }
        public ICommand OpenCameraStream { get; set; }
        public ICommand DeleteFileCommand { get; set; }
        public ICommand SingleTapCammand { get; set; }
        /// <summary>
        /// Raises PropertyChanged so the shutter button bound to it picks up the command once the
        /// view assigns it.
        /// </summary>
        public ICommand TakePictureCommand { get { return takePicture; } set { takePicture = value; RaisePropertyChanged(); } }
        public ICommand MakeDefaultViewCmd
        {
            get { return makeDefaultViewCmd; }
            set
            {
                if (value != makeDefaultViewCmd)
                {
                    makeDefaultViewCmd = value;
                    RaisePropertyChanged();
                }
            }
        }
        public bool IsZoomed { get { return isZoomed; } set { isZoomed = value; RaisePropertyChanged(); } }
        /// <summary>
        /// Updates IsZoomed through the main thread, since it drives bound UI.
        /// </summary>
        public void ViewZoomed(bool iszoom)
        {
            Device.BeginInvokeOnMainThread(() => { IsZoomed = iszoom; });
        }

        #region SwitchCamera related
        public bool ShowCameraBar
        {
            get { return showCameraBar; }
            set
            {
                if (showCameraBar != value)
                {
                    showCameraBar = value;
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// Also raises HaveMultipleCams, which depends on this command being non-null and shows or
        /// hides the switch-camera button.
        /// </summary>
        public ICommand SwitchCameraUWP
        {
            get { return switchCameraUWP; }
            set
            {
                switchCameraUWP = value;
                RaisePropertyChanged();
                RaisePropertyChanged("HaveMultipleCams");
            }
        }
        public bool HaveMultipleCams
        {
            get { return SwitchCameraUWP != null; }
        }
        #endregion

        public delegate void ConfirmationBoxDelegate(dynamic args);
        public event ConfirmationBoxDelegate ConfirmationBoxObj;
        /// <summary>
        /// Links a saved image to its message. It updates the message item and the link-to-path
        /// map, then adds the image to SocialImages. For a received message with a known owner, it
        /// records the device path and persists the owner's activity. If that owner is a single
        /// contact whose message is not yet acknowledged, it also sends the acknowledgement.
        /// Exceptions are discarded.
        /// </summary>
        public void OnImageSaved(ImageViewModel receivedImage, IMessageItem msgItm)
        {
            try
            {
                msgItm.UpdateImage(receivedImage);
                DevicePathToUrlMap.Update(msgItm.Link, msgItm.DevicePath);
                Add_New_SocialImage(receivedImage, true);
                var belongsto = msgItm.BelongsTo;
                if (belongsto != null && msgItm is ReceivedMsgViewModel)
                {
                    var recivedItm = msgItm as ReceivedMsgViewModel;
                    recivedItm.UpdateDevicePath(receivedImage.DevicePath);
                    belongsto.ActivitPersist();
                    if (belongsto is MyInfoViewModel && !recivedItm.IsAcked)
                        SendAck(belongsto, recivedItm, false, MyInfo.FullPhone);
                }
            }
            catch { }
        }
        /// <summary>
        /// Shares the new image after a fixed 2-second delay. As async void, the caller does not
        /// wait, and exceptions are not returned to it.
        /// </summary>
        public async void StartUploadProcess(ImageViewModel newImage)
        {
            await Task.Delay(2000);
            OnSharingSelectedImage(newImage);
        }
        /// <summary>
        /// Wraps the bytes in a stream for the stream overload. If that returns "ERROR", it tries
        /// once more with a new stream that starts again at position zero. A null array gives an
        /// empty string without uploading.
        /// </summary>
        public async Task<string> UploadImage(byte[] image, string imgExt = "jpg")
        {
            if (image != null)
                using (MemoryStream ms = new MemoryStream(image))
                {
                    var result = await UploadImage(ms, imgExt);
                    if (result == "ERROR")
                        return await UploadImage(new MemoryStream(image), imgExt);
                    return result;
                }
            return "";
        }

        /// <summary>
        /// Gives the image an id on its first share so every recipient gets the same id. It then
        /// sends the image to each enabled group and each enabled nearby user before setting the
        /// status text.
        /// </summary>
        public void SendImageToFriends(ImageViewModel socialImage)
        {
            if (socialImage.ID == Guid.Empty)
                socialImage.ID = Guid.NewGuid();
            foreach (var grp in SocialGroups.Where(ss => ss.IsEnabled))
                OnImageShared(socialImage, grp, 100);
            foreach (var contact in NearByUsers.Where(ss => ss.IsEnabled))
                OnImageShared(socialImage, contact, 100);
            socialImage.RecivedByText = "Shared with....";
        }
        #endregion

        #region SignalR Hub
        public static event OnLocationChangedHandled OwnerLocationChanged;

        public event OnBroadcastTriggerHandled OnBroadcastTriggerChanged;
        public event OnViewerAppearHandled OnViewerChanged;
        public event EventHandler OnDisposed;
        public static event NotifyCollectionChangedEventHandler OnReceivedLocSubscription;

        /// <summary>File Server</summary>
        string FILE_SERVER_LOC
        {
            get
            {
                // Recomputed on every read from the current UTC day. Days 1 to 16 select the first
                // server and days 17 onward the second, so the choice changes mid-month.
                return (DateTime.UtcNow.Day >= 1 && DateTime.UtcNow.Day <= 16) ?
                    "http://images-eu.example/" : "http://images-asia.example/";
            }
        }

        public string SIGNALR_SERVER
        {
            get
            {
                // Unlike the file server, the hub address is chosen once and cached. A client
                // created on the 20th keeps the second host even after the month turns.
                if (string.IsNullOrWhiteSpace(signalRServer))
                {
                    signalRServer = (DateTime.UtcNow.Day >= 1 && DateTime.UtcNow.Day <= 16) ?
                        "http://hub-eu.example/" :
                        "http://hub-asia.example/";
                }
                return signalRServer;
            }
        }
        #endregion

        #region PropertiesChanged
        public string PreviousPageTitle
        {
            get { return previousPageTitle; }
            set
            {
                if (previousPageTitle != value)
                {
                    previousPageTitle = value;
                    RaisePropertyChanged();
                    DependencyService.Get<IPreference>().UpdateLocalSetting("FirstView", value);
                }
            }
        }
        /// <summary>
        /// Static, so the user's info and the hub client are shared by every MainViewModel and by
        /// the static handlers below.
        /// </summary>
        public static MyInfo MyInfo { get; set; }
        public static SignalRClient Client { get; set; }
        public ObservableCollection<string> AcitivityList { get; set; }

        public ObservableCollection<string> MyGroupIds { get; set; }
        public ObservableCollection<MyInfoViewModel> NearByUsers { get; set; }
        public ObservableCollection<GroupViewModel> SocialGroups { get; set; }
        public MyTostMessageViewModel InfoViewModel { get; set; }
        Dictionary<string, ItemType> SocDic { get; set; }
        public List<string> UserConnectionIds { get; private set; }
        public InfomGroup MyInfomGroup { get; set; }
        DataLoader Dataloader { get; set; }
        public ContactSearchViewModel ContactSearchVM { get; set; }

        public bool IsCamPopup { get { return isCamPopup; } set { if (isCamPopup != value) { isCamPopup = value; RaisePropertyChanged(); } } }
        public bool IsChatPopup { get { return isChatPopup; } set { if (isChatPopup != value) { isChatPopup = value; RaisePropertyChanged(); } } }

        public string FriendLabel { get { return friendLabel; } set { if (friendLabel != value) { friendLabel = value; RaisePropertyChanged(); } } }
        public bool ShowConnectBtn
        {
            get { return showConnectBtn; }
            set
            {
                if (showConnectBtn != value)
                {
                    showConnectBtn = value; RaisePropertyChanged();
                }
            }
        }

        public bool ShowFriendList
        {
            get
            {
                return showFriendList;
            }
            set { if (showFriendList != value) { showFriendList = value; RaisePropertyChanged(); } }
        }
        public ImageSource ConnectIcon
        {
            get
            {
                // Loaded from the App assembly's embedded resources on first read and reused
                // afterwards.
                if (connectIcon == null)
                    connectIcon = ImageSource.FromResource("SocialCam.Images.RefreshHot.png", typeof(App));
                return connectIcon;
            }
        }

        /// <summary>
        /// Restarts the existing client only when connecting is allowed and the client is neither
        /// connected nor already running, calling ResetTry before RunAsync. It never creates a
        /// client, so SIGNALR_HUB_ON must have run first.
        /// </summary>
        public static void ConnectServer()
        {
            if (!allowConnect)
                return;
            if (Client != null && !Client.IsConnected && !Client.IsRunning)
            {
                Client.ResetTry();
                Client.RunAsync();
            }
        }

        private void SIGNALR_HUB_ON()
        {
            // Each call creates a new Client and replaces the static one.
            Client = new SignalRClient(SIGNALR_SERVER, "SocialCamHub");
            // Only invokeLocBroadcast and deleteGroup are moved to the main thread here. The other
            // handlers are called directly on SignalR's callback thread.
            Client.SocialCamHub.On<string>("helloGroup", (data) =>
            {
                OnhelloGroup(data);
            });

            Client.SocialCamHub.On<string>("byeFriend", (data) =>
            {
                OnbyeFriend(data);
            });

            Client.SocialCamHub.On<string>("hiFriend", (data) =>
            {
                OnhiFriend(data);
            });

            Client.SocialCamHub.On<string>("invokeLocBroadcast", (data) =>
            {
                Device.BeginInvokeOnMainThread(() => { OnInvokeLocBroadcast(data); });
            });

            Client.SocialCamHub.On<string>("updateLocation", (data) =>
            {
                OnUpdateLocation(data);
            });

            Client.SocialCamHub.On<string>("myBroadcastInfo", (data) =>
            {
                OnReceiveMyBroadcastInfo(data);
            });

            Client.SocialCamHub.On<string>("updateRemoteControl", (data) =>
            {
                OnUpdateRemoteControl(data);
            });
            Client.SocialCamHub.On<string>("updateRemoteClick", (data) =>
            {
                OnUpdateRemoteClick(data);
            });
            Client.SocialCamHub.On<string>("getInfo", (data) =>
            {
                OnReceivedInfo(data);
            });
            Client.SocialCamHub.On<string>("getUnreachedMessage", (data) =>
            {
                OnUnreachedMessage(data);
            });
            Client.SocialCamHub.On<string>("getMyMessage", (data) =>
            {
                OnReceivedMyMessage(data, true);
            });

            Client.SocialCamHub.On<string>("getUnreachedMessageStatus", (data) =>
            {
                OnUnreachedMessageStatus(data);
            });

            Client.SocialCamHub.On<string>("getMessageStatus", (data) =>
            {
                OnReceivedMessageStatus(data);
            });

            Client.SocialCamHub.On<string>("istyping", (data) =>
            {
                OnReceivedIstyping(data);
            });

            Client.SocialCamHub.On<string>("deleteGroup", (data) =>
            {
                Device.BeginInvokeOnMainThread(() => { OnRemoveGroup(data); });
            });

            Client.SocialCamHub.On<string>("yourGroups", (data) =>
            {
                OnReceivedYourGroups(data);
            });
            Client.SocialCamHub.On<string>("getGroupUpdate", (data) =>
            {
                OnReceivedGroupUpdate(data);
            });
            // State changes go through the static LiveHub_StateChanged, which forwards them to the
            // singleton Instance.
            Client._hubConnection.StateChanged += LiveHub_StateChanged;
        }
        internal static void LiveHub_StateChanged(StateChange change)
        {
            Instance.OnStateChanged(change);
        }
        /// <summary>
        /// Task.Run returns from SignalR's event at once. The work then runs on the main thread
        /// because it sets bound properties and clears bound collections.
        /// </summary>
        protected void OnStateChanged(StateChange change)
        {
            Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ServerConnectionInfo = change.NewState.ToString();
                    switch (change.NewState)
                    {
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Connected:
                            IsConnected = true;
                            ShowConnectBtn = false;
                            break;
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting:
                            IsConnected = false;
                            break;
                        // A disconnect drops all server-side state. It clears the connection id
                        // without reconnect work, empties group membership and connection ids,
                        // removes nearby users and shows the connect button again.
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected:
                            IsConnected = false;
                            UpdateMyConnectionID(null, false);
                            MyInfomGroup = null;
                            MyGroupIds.Clear();
                            UserConnectionIds.Clear();
                            ClearNearByUsers();
                            ShowConnectBtn = true;
                            break;
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting:
                            IsConnected = false;
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// Does nothing unless the id actually changed. When connected with a non-blank id, it
        /// waits 2 seconds in the background, rejoins groups and, if there are images, sends group
        /// status. CheckMyBroadcasterInServer runs on every connected change, even with a blank id.
        /// Passing null and false, as a disconnect does, only clears the stored id.
        /// </summary>
        private void UpdateMyConnectionID(string myConnectionId, bool isconnected)
        {
            if (myConnectionId != MyInfo.MyConnectionId)
            {
                MyInfo.MyConnectionId = myConnectionId;
                if (isconnected)
                {
                    if (!string.IsNullOrWhiteSpace(myConnectionId))
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(2000);
                            ReconnectedGroups();

                            if (SocialImages.Count > 0)
                            {
                                SendGroupStatus().ConfigureAwait(false);
                            }
                        }).ConfigureAwait(false);
                    }
                    CheckMyBroadcasterInServer();
                }
            }
        }
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;RaisePropertyChanged();
                    // Reads the client's connection id after the flag is set, so a reconnect with
                    // a new id triggers the rejoin in UpdateMyConnectionID.
                    UpdateMyConnectionID(Client.GetConnectionId, value);                
                }
            }
        }
        #endregion


        #region Singleton MainView Model
        /// <summary>
        /// Created on first access and then returned to every caller, including the static hub
        /// state handler.
        /// </summary>
        public static MainViewModel Instance
        {
            get { return _instance ?? (_instance = new MainViewModel()); }
        }
        #endregion
    }
}
