/*
 * Sets up and runs the app's main view model: it builds the bound collections, reads stored
 * settings through DataLoader, loads chats and connects to the SignalR hub, and handles the hub's
 * friend, location-broadcast and remote-camera messages. Server handlers deserialize JSON and
 * usually move to the main thread, then update three shared structures under _UsersLock:
 * LocationHolderDic (every known friend), NearByUsers (the friends shown) and UserConnectionIds
 * (targets for group sends). Startup is meant to run as Initialization1 or LoadAllEntities first,
 * then Initialization2 or InitializeCollectionsAndConnect, then Initialization3 or OnChatLoaded.
 * The remote commands send InformRemoteClick and InformRemoteControl on Channel3 and use
 * one-second timers for their cooldown and countdown. PersistAll writes chats and activities to
 * local preferences under a lock.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocialCam.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.Specialized;
using Xamarin.Forms;
using XamarinMapExt.Models;
using System.Text.RegularExpressions;
using Plugin.LocalNotifications;


namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        static object _addLock = new Object();
        static object _listLock = new Object();
        static object _dis = new Object();
        /// <summary>
        /// Keyed by broadcaster id; holds the latest Start broadcast from each followed friend. A
        /// Start overwrites the entry, and a stop or unsubscribe removes it.
        /// </summary>
        private Dictionary<string, LocBroadcast> LocBroadcasterDic = new Dictionary<string, LocBroadcast>();
        /// <summary>
        /// Keyed by MyInfoViewModel.Id and filled by AddFriend. RemoveFriend only marks an entry
        /// offline and takes it out of NearByUsers, so the entry stays here for later location and
        /// broadcast lookups.
        /// </summary>
        public Dictionary<string, MyInfoViewModel> LocationHolderDic = new Dictionary<string, MyInfoViewModel>();
        static string isUrlPattern = @"^(http|https|ftp|)\://|[a-zA-Z0-9\-\.]+\.[a-zA-Z](:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\-\._\?\,\'/\\\+&amp;%\$#\=~])*[^\.\,\)\(\s]$";
        static string getUrlPattern = @"\b(?:https?://|www\.)\S+\b";
        /// <summary>
        /// Reloaded from storage only in debug mode, and IsDebugMode always returns false, so the
        /// value stays true here.
        /// </summary>
        static bool allowConnect = true;

        string sendBtnImg = SEND50;
        string isTyping = "";
        string friendLabel = "No Friend";
        /// <summary>
        /// Starts true and is cleared through ChatLoadFailed once chats are loaded
        /// (Initialization3, OnChatLoaded).
        /// </summary>
        bool chatLoadFailed = true;

        private bool allowTap = true;
        private bool allowTap1 = true;

        /// <summary>
        /// Default of 30 seconds for the remote-control countdown; the constructor replaces it with
        /// the stored value.
        /// </summary>
        private int remoteTimeInSec = 30;

        private bool showConnectBtn = true;
        private bool showFriendList = true;

        string groupMessage = "Waiting connection...";

        private string serverConnectionInfo = "";
        private string mainText = "Connecting to Social Cam Hub...";
        private string remoteTimerTxt = "Remote Click";

        bool EnableTouch = true;
        double defaultTimer = 0.5;

        bool isCamOnPersist = true;
        private string lblCamera = OFF_CAMERA;

        #region Life Cycle Event
        /// <summary>
        /// Private, so the class creates its own instance; Dispose clears _instance. DataLoader
        /// must be created before any setting is read from it, and the stored NearBy flag decides
        /// whether the near-by checker subscribes at start.
        /// </summary>
        private MainViewModel()
        {
            // The cap on saved activities per chat: 15 on Windows/UWP and 50 elsewhere. PersistAll
            // uses it to keep only the newest items.
            if (Device.RuntimePlatform == "Windows"  || Device.RuntimePlatform == Device.UWP)
            { MAX_SAVE_ITEM = 15; }
            else
            { MAX_SAVE_ITEM = 50; }

            SIGNALR_HUB_ON();
            UserConnectionIds = new List<string>();
            AcitivityList = new ObservableCollection<string>();
            MyGroupIds = new ObservableCollection<string>();
            AllGroupsAndUsers = new ObservableCollection<IChat>();
            SocialGroups = new ObservableCollection<GroupViewModel>();
            SocialGroups.CollectionChanged += SocialGroups_CollectionChanged;
            NearByUsers = new ObservableCollection<MyInfoViewModel>();
            SocialImages = new ObservableCollection<ImageViewModel>();
            SocDic = new Dictionary<string, ItemType>();
            GridColor = Xamarin.Forms.Color.Silver;
            TextColor = Xamarin.Forms.Color.White;
            GridOpacity = 1.0;
            InfoViewModel = new MyTostMessageViewModel();
            ContactSearchVM = new ContactSearchViewModel();
            NearByGroup = new GroupViewModel(DisplayType.Regular) { IsSystemCreated= true ,IsEnabled=false, GroupName="NearBy Friends", GroupKey="", CreatedOn= DateTime.Now, CreatedBy="" };
            // PersistAll is handed to the loader as its persist callback, so the loader can write
            // chats back through this class's lock.
            Dataloader = new DataLoader(PersistAll);
            MyInfo = Dataloader.MyInfo;
            MyInfo.MyDeviceInfo = new DeviceInfo(Device.RuntimePlatform, Device.Idiom);
            myName = MyInfo.MyContact.FullName;
            showPreviewPersist = Dataloader.Get_ShowPreview();
            qualityValue = Dataloader.Get_PicQuality();
            NeverAskForSocialCamGrp = Dataloader.Get_NeverAskForSocialCamGrp();
            PushNotifiManger = Dataloader.PushRegId();
            remoteTimeInSec = Dataloader.Get_RemoteTimeInSec();
            previousPageTitle = Dataloader.Get_FirstView();
            MyBroadcastObj = Dataloader.Get_MyBroadcastObj();
            NearByGroup.IsEnabled = Dataloader.Get_NearBy();
            NearByChecker = new Services.NearBySuscriber(this);
            // The checker is always created but subscribes only when the stored NearBy setting is
            // on.
            if (NearByGroup.IsEnabled)
                { NearByChecker.Suscribe(); }
       
            if (IsDebugMode)
                { allowConnect = Dataloader.Get_AllowConnect(); }
      

            // Only iOS starts connecting from the constructor, after 500 ms instead of the default
            // 2000 ms.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                { Load_IChatActivity(delayConnectServer: 500); }


            CamOn_CheckTimer();
            LocalSettingsBuildNum = 1;
            ImageViewModel.OnMultiSelected += ImageViewModel_OnMultiSelected;

        }



        /// <summary>
        /// Runs on a thread-pool task so the caller is not blocked. It waits delayConnectServer ms
        /// only when the last page was "CamView", then calls ConnectServer. For example, from the
        /// iOS constructor with CamView as the stored first view, it connects after 500 ms; with
        /// ChatPage it connects at once. The debug sleep never runs, because IsDebugMode is false.
        /// </summary>
        public void Load_IChatActivity(int delayConnectServer=2000)
        {
            Task.Run(async () =>
            {
                if (IsDebugMode)
                    if (allowConnect)
                        Thread.Sleep(1000);

            if (PreviousPageTitle == "CamView")
                await Task.Delay(delayConnectServer);
                ConnectServer();
            });



        }

        /// <summary>
        /// Loads the stored chats; on success it appends them to the existing AllGroupsAndUsers,
        /// takes the loader's SocDic and points contact search at the same collection, then returns
        /// true. On failure it returns false with chatLoadFailed set.
        /// </summary>
        public async Task<bool> Initialization1()
        {


            if (Dataloader.Load_AllEntities())
            {
                DependencyService.Get<IReporting>().TrackEvent("NearBy", "Initialization1", "Entities Loaded");

                // The collection made in the constructor is kept, as the pages bind it, and the
                // loaded entities are added to it.
                foreach (var chat in Dataloader.AllGroupsAndUsers)
                    AllGroupsAndUsers.Add(chat);

                SocDic = Dataloader.SocDic;

                ContactSearchVM.SetAllChat(AllGroupsAndUsers);

                return true;
            }
            if (!Dataloader.Load_AllEntities())
            {
                chatLoadFailed = true;
                return false;
            }
                


            return false;

        }

        /// <summary>
        /// Hooks the change handlers and starts the connection. The handlers are added with +=, so
        /// each extra call adds another subscription and repeats every toast and label update.
        /// </summary>
        public async Task<bool> Initialization2()
        {

            if (AllGroupsAndUsers == null)
                AllGroupsAndUsers = new ObservableCollection<IChat>();


                AllGroupsAndUsers.CollectionChanged += AllGroupsAndUsers_CollectionChanged;
            NearByUsers.CollectionChanged += NearByUsers_CollectionChanged;
            ConnectServer();
            return true;

        }

        /// <summary>
        /// ChatLoadFailed is bound by the UI, so it is cleared on the main thread.
        /// </summary>
        public void Initialization3()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ChatLoadFailed = false;
            });
        }



        /// <summary>
        /// Runs contact and group loading on a thread-pool task over the current AllGroupsAndUsers.
        /// </summary>
        internal void InitializeContacts(int ContactCount = 0)
        {



            Task.Run(async () =>
            {

                ContactSearchVM.LoadGorupsAndMyContacts(AllGroupsAndUsers);

            });

        }

        #endregion Life Cycle Event
        #region Command

        public ICommand CloseActivityCommand { set; get; }
        public ICommand ToastMessageCommand { get; set; }
        public ICommand NotifyCommand { get; set; }

        private DateTime LastNotify { get; set; }
        /// <summary>
        /// Updates the friend label on every change, including Reset. Only Add and Remove raise a
        /// toast, and each names just the first changed item. For example, adding Ann to a list
        /// that then holds 2 gives "NearBy Friend(2)" and "Ann appeared."; a Clear gives "No
        /// Friend" with no toast.
        /// </summary>
        private void NearByUsers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int count = NearByUsers.Count;
            if (count == 0)
            {
                FriendLabel = "No Friend";
            }
            else
            {
                FriendLabel = string.Format("NearBy Friend({0})", count);
            }

            string message = "";
            if (e.Action == NotifyCollectionChangedAction.Reset)
                return;

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                message = string.Format("{0} appeared.", (e.NewItems[0] as MyInfoViewModel).MyName);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                message = string.Format("{0} disappeared.", (e.OldItems[0] as MyInfoViewModel).MyName);
            }
            else
                return;

            ToastMessageCommand.Execute(message);

        }





        static object _pLock = new Object();
        /// <summary>
        /// A null obj writes nothing. With IsActivity set, the chat's activities are stored under
        /// ActId; otherwise the chat itself is stored under Id.
        /// </summary>
        public void PersistAll(IChat obj = null, bool IsActivity = false)
        {
            // The serialization and UpdateLocalSetting run at once on the caller's thread, where
            // the chat changes, inside the lock, so the writes for one id land in the order made.
            lock (_pLock)
            {
                if (obj != null)
                {
                    if (IsActivity)
                    {
                        // The first parameter of storing is the chat ID, the second the JSON string of activities
                        int count = obj.Activities.Count;
                        // skipCount is worked out from the full count, but it is applied after
                        // Info messages are filtered out. For example, with a cap of 50 and 60
                        // activities, 5 of them Info, 10 of the 55 remaining are skipped and 45
                        // are saved.
                        int skipCount = count > MAX_SAVE_ITEM ? count - MAX_SAVE_ITEM : 0;

                        string js_activities = JsonConvert.SerializeObject(obj.Activities.Where(s=>s.MessageType!= MessageItemType.Info).Skip(skipCount).Take(MAX_SAVE_ITEM).Select(s => s.SerializeObject()).ToList());
                        DependencyService.Get<IPreference>().UpdateLocalSetting(obj.ActId, js_activities);
                    }
                    else
                    {
                        string jsonRep = JsonConvert.SerializeObject(obj.SerializeObject(false));
                        DependencyService.Get<IPreference>().UpdateLocalSetting(obj.Id, jsonRep);
                    }
                }

            }

        }



        #endregion Command

        #region Command UI and Navigation

        /// <summary>
        /// These plain auto-properties raise no change of their own; the ServerConnectionInfo
        /// setter raises it for them.
        /// </summary>
        public Xamarin.Forms.Color GridColor { set; get; }
        public Xamarin.Forms.Color TextColor { set; get; }
        public double GridOpacity { set; get; }
        /// <summary>
        /// Each known state string picks a banner colour scheme; any other string keeps the current
        /// colours but still raises all four changes. "Disconnected" also clears the near-by list
        /// on the main thread, because the friends shown are no longer reachable.
        /// </summary>
        public string ServerConnectionInfo
        {
            get { return serverConnectionInfo; }
            set
            {
                serverConnectionInfo = value;

                switch (value)
                {
                    case "Connected":
                        GridColor = Xamarin.Forms.Color.FromHex("#0B2161");
                        TextColor = Xamarin.Forms.Color.Lime;
                        GridOpacity = 0.0;
                        break;
                    case "Reconnecting":
                    case "Connecting":
                        GridColor = Xamarin.Forms.Color.Yellow;
                        TextColor = Xamarin.Forms.Color.Black;
                        GridOpacity = 0.6;
                        break;
                    case "Disconnected":
                        GridColor = Xamarin.Forms.Color.Red;
                        TextColor = Xamarin.Forms.Color.White;
                        GridOpacity = 1.0;
                        
                        Device.BeginInvokeOnMainThread(() => {ClearNearByUsers();});
                        break;
                    default:
                        break;
                }
                RaisePropertyChanged("ServerConnectionInfo");
                RaisePropertyChanged("GridColor");
                RaisePropertyChanged("TextColor");
                RaisePropertyChanged("GridOpacity");


            }
        }

        public string MainText
        {
            get { return mainText; }
            set
            {
                mainText = value;
                RaisePropertyChanged("MainText");
            }
        }

        /// <summary>
        /// tsec is the number of seconds the message stays shown; InfoViewModel queues and displays
        /// it.
        /// </summary>
        internal void DisplayInAppToastMessage(string msg, InfoType infotype = InfoType.none, int tsec = 5)
        {
            InfoViewModel.AddMessage(msg, tsec, infotype);
        }


        /// <summary>
        /// Each get returns a new Command. The confirmation toast appears only when the copy
        /// reports success and the platform is not Android.
        /// </summary>
        public ICommand CopyFormContentCmd
        {
            get { return new Command(obj =>
            {
                if (obj != null)
                {
                    if (DependencyService.Get<ISelectSavePicture>().SetTextInClipBoard(obj.ToString()) && (Device.RuntimePlatform != "Android"))
                    {
                        DisplayInAppToastMessage("Copied to clipboard.", InfoType.info, 2);
                    }
                }

            });}
        }


        /// <summary>
        /// Toggles the popup that belongs to the page last shown; any other page title throws
        /// inside the command.
        /// </summary>
        public ICommand PersonalizeCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (PreviousPageTitle == "CamView")
                        IsCamPopup = !IsCamPopup;
                    else if (PreviousPageTitle == "ChatPage")
                        IsChatPopup = !IsChatPopup;
                    else
                        throw new Exception("page title is not found.");


                });
            }
        }



        /// <summary>
        /// Ignored during the one second after MyFriendRemoteCmd sends a tap. obj's text is taken
        /// as the friend's Id. Toggling IsEnabled on the listed friend shows a two-second toast
        /// such as "Ann is disabled."
        /// </summary>
        public ICommand EnaDisFriendsCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (IsMyFrnRmtClicked)
                        return;
                    var phNum = obj.ToString();
                    if (string.IsNullOrWhiteSpace(phNum))
                        return;

                    var g = NearByUsers.FirstOrDefault(usr => usr.Id == phNum);
                    if (g != null)
                    {
                        g.IsEnabled = !g.IsEnabled;
                        var msg = string.Format("{0} is {1}.", g.MyName, g.IsEnabled ? "enabled" : "disabled");
                        DisplayInAppToastMessage(msg, InfoType.info, 2);
                    }

                });
            }
        }


        /// <summary>
        /// Sends one tap to a single friend on Channel3, carrying this user's FullPhone so the
        /// receiver can find the sender in its NearByUsers. IsMyFrnRmtClicked is set for one
        /// second, and during that second EnaDisFriendsCmd does nothing.
        /// </summary>
        public ICommand MyFriendRemoteCmd
        {
            get
            {
                return new Command(obj =>
                {
                    var phNum = obj.ToString();
                    if (string.IsNullOrWhiteSpace(phNum))
                        return;
                    IsMyFrnRmtClicked = true;


                    DisplayInAppToastMessage("Sending the Tap.....", InfoType.info, 2);
                    List<string> friends = new List<string> { phNum };
                    Client.SendToServer("Channel3", InvokMethod.InformRemoteClick, friends, JsonConvert.SerializeObject(new InfomRemoteClick { MyId = MyInfo.FullPhone }));


                    Device.StartTimer(new TimeSpan(0, 0, 0, 1), () =>
                    {
                        IsMyFrnRmtClicked = false;
                        return false;
                    });

                });
            }
        }
        private bool IsMyFrnRmtClicked { set; get; }

        /// <summary>
        /// Stored on MyInfo; the change is raised only when the value actually changes.
        /// </summary>
        public bool IsRemoteControlOn
        {
            set
            {
                if (MyInfo.IsRemoteControlOn != value)
                {
                    MyInfo.IsRemoteControlOn = value;
                    RaisePropertyChanged("IsRemoteControlOn");
                }
            }
            get { return MyInfo.IsRemoteControlOn; }
        }

        /// <summary>
        /// Does nothing while disconnected. Turning remote control on is refused when the camera is
        /// off, but turning it off is still allowed. Turning it on tells all connected friends and
        /// starts a one-second countdown.
        /// </summary>
        public ICommand MyRemoteControlCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (!IsConnected)
                        return;
                    if (!IsCamOnPersist && !IsRemoteControlOn)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayInAppToastMessage("Your camera is off.", InfoType.info, 2);
                        });
                        return;
                    }

                    IsRemoteControlOn = !IsRemoteControlOn;

                    if (IsRemoteControlOn)
                    {
                        InfomRemoteControl(true);

                        // With 30 seconds, the ticks show 30 down to 0, and the 32nd tick, about
                        // 32 s in, sends the "off" notice and resets the text. Switching off by
                        // hand is only sent on the next tick.
                        int ii = RemoteTimeInSec;
                        Device.StartTimer(new TimeSpan(0, 0, 0, 1), () =>
                        {
                            if (IsRemoteControlOn && ii >= 0)
                            {
                                RemoteTimerTxt = string.Format("Remote for {0} sec", ii);
                                ii--;
                                return true;
                            }
                            else
                            {
                                InfomRemoteControl(false);
                                IsRemoteControlOn = false;
                                RemoteTimerTxt = "Remote Click";
                                return false;
                            }
                        });
                    }

                });
            }
        }

        /// <summary>
        /// Broadcasts this user's remote state to every connection in UserConnectionIds; when that
        /// list is empty, nothing is sent.
        /// </summary>
        public void InfomRemoteControl(bool isRemoteON)
        {
            if (UserConnectionIds.Count > 0)
            {
                Client.SendToServer("Channel3", InvokMethod.InformRemoteControl, UserConnectionIds, JsonConvert.SerializeObject(new InfomRemoteControl { MyId = MyInfo.FullPhone, IsRemoteON=isRemoteON }));
            }
        }



        public string RemoteTimerTxt
        {
            get { return remoteTimerTxt; }
            set { remoteTimerTxt = value; RaisePropertyChanged("RemoteTimerTxt"); }
        }

        #endregion

        /// <summary>
        /// Always false, so the debug branches in the constructor and Load_IChatActivity never run.
        /// </summary>
        public bool IsDebugMode
        {
            get 
            {
                return false;
            }
        }





        #region user collection
        /// <summary>
        /// Updates this user's own location, then raises OwnerLocationChanged on the main thread
        /// with the new location as sender.
        /// </summary>
        public void UpdateLocation(GpsLocation gp)
        {
            MyInfo.UpdateLocation(gp);


            Device.BeginInvokeOnMainThread(() =>
            {
                if (OwnerLocationChanged != null)
                    OwnerLocationChanged(gp, null);
            });

            // The location is stored only when the counter passes 6. It then restarts at -5, so
            // after that it is stored every 12th update. Storing runs on a thread-pool task, and
            // any error there is swallowed.
            locPerCounter++;
            if (locPerCounter > 6)
            {

                locPerCounter = -5;

                Task.Run(() =>
                {
                    try
                    {
                        Dataloader.LocationManager.Location = gp;
                        Dataloader.Persist_LocPersist();
                    }
                    catch 
                    { }

                }
                );
            }


        }




        #endregion

        #region Server Outgoing Parameters

        /// <summary>
        /// The greeting is made on the main thread, since it works with bound collections.
        /// </summary>
        void OnhelloGroup(string JsonStr)
        {
            var user = JsonConvert.DeserializeObject<MyInfo>(JsonStr);

            Device.BeginInvokeOnMainThread(() =>
            {
                LetsSayHeyToAll(user);
            });


        }


        /// <summary>
        /// Returns false for this user's own announcement, true for a new friend or one who is back
        /// on a new connection, and null when the friend is already known on the same connection. A
        /// new friend is always recorded in LocationHolderDic and UserConnectionIds, but is shown
        /// in NearByUsers only while the NearBy group is on.
        /// </summary>
        async Task<bool?> AddFriend(MyInfo user)
        {
            if (MyInfo.FullPhone == user.FullPhone)
                return false;

            lock (_UsersLock)
            {

                var obl = LocationHolderDic.Values.FirstOrDefault(s => s.IsYou(user.FullPhone));
                if (obl == null) //NEW USER
                {
                    var u = new MyInfoViewModel(LocationManager, user);

                    if (NearByGroup.IsEnabled)
                        NearByUsers.Add(u);

                    LocationHolderDic.Add(u.Id, u);
                    UserConnectionIds.Add(u.MyConnectionId);
                    return true;
                }
                else //OLD USER BUT GROUP IS NEW
                {
                    // Back on a new connection (he started again): byes name the new one, and he is greeted anew.
                    var isBack = obl.MyConnectionId != user.MyConnectionId;
                    if (isBack)
                    {
                        UserConnectionIds.Remove(obl.MyConnectionId);
                        obl.MyInfo.MyConnectionId = user.MyConnectionId;
                        UserConnectionIds.Add(user.MyConnectionId);
                        obl.IsOnline = true;
                    }

                    if (NearByGroup.IsEnabled)
                    {
                        if (!NearByUsers.Any(sm => sm.Id == user.FullPhone))
                        {
                            NearByUsers.Add(obl);
                        }

                        // The first group in the announcement is added to the friend's groups, so
                        // InGroups must hold at least one entry here.
                        obl.AddNewGroup(user.InGroups.First());
                    }
                    if (isBack)
                        return true;
                }

            }

            return null;
        }

        /// <summary>
        /// Runs on the main thread; the result of AddFriend is not used.
        /// </summary>
        void OnhiFriend(string JsonStr)
        {
            var user = JsonConvert.DeserializeObject<MyInfo>(JsonStr);

            Device.BeginInvokeOnMainThread(() =>
            {
                AddFriend(user);
            });
        }

        /// <summary>
        /// Deserializing and removing both happen on the main thread under _UsersLock.
        /// </summary>
        void OnbyeFriend(string JsonStr)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (_UsersLock)
                {
                    var discObj = JsonConvert.DeserializeObject<DisconnectObj>(JsonStr);
                    RemoveFriend(discObj.RemoveConnId, discObj.GroupId);
                }
            });
        }


     



        /// <summary>
        /// Finds the friend by connection id. "#DISCONNECT#" and "#TurnOff#" take the friend
        /// offline at once. Any other id leaves just that group, and the friend goes offline only
        /// when no group is left. For example, a friend in A and B who says bye to A stays listed.
        /// Any exception is swallowed.
        /// </summary>
        void RemoveFriend(string RemoveConnId, string GroupId)
        {
            try
            {
                var u = LocationHolderDic.Values.FirstOrDefault(s => s.MyConnectionId == RemoveConnId);
                if (u != null)
                {
                    if ((GroupId == "#DISCONNECT#") || (GroupId == "#TurnOff#"))
                    {
                        UserConnectionIds.Remove(u.MyConnectionId);
                        u.IsOnline = false;
                        NearByUsers.Remove(u);
                    }
                    else
                    {
                        u.InGroups.Remove(GroupId);
                        if (u.InGroups.Count == 0)
                        {
                            u.IsOnline = false;
                            NearByUsers.Remove(u);
                            UserConnectionIds.Remove(u.MyConnectionId);
                        }

                    }
                }

            }
            catch { }
        }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while the dictionary changes.
        /// </summary>
        public List<MyInfoViewModel> LocationHolders
        {
            get { return LocationHolderDic.Values.ToList(); }
        }
        public bool IsAnyLocationHolders { get { return LocationHolderDic.Values.Count > 0; } }


        #endregion  Server Outgoing Parameters

        #region Outgoing (Incoming From Client)

        /// <summary>
        /// The request is sent first, then the friend is marked off and removed from the list. When
        /// the id is not in NearByUsers, First throws after the request has already gone out, and
        /// the error is only logged.
        /// </summary>
        internal async Task UnsubscribeThisUser(string id)
        {
            try
            {

                await Client.SendToServer<TransactionArgs>(SystemConstants.ChannelName[1], InvokMethod.LocSubscribeToThisUser, JsonConvert.SerializeObject(new { ParentId= NearByGroup.Id, PhN = id } ));
          

                var b = NearByUsers.First(s => s.MyPhoneNo == id);
                b.IsEnabled = false;
                // His broadcast is no longer followed: cleared as RemoveBroadcaster does, so the
                // map drops his broadcast pin and a later broadcast of his is added again.
                b.IsLocBroadcasting = false;
                LocBroadcasterDic.Remove(id);
                lock (_UsersLock)
                    NearByUsers.Remove(b);
            }
            catch
            {
                LogMessage("UnsubscribeThisUser - Error");
            }
        }

        /// <summary>
        /// Sends the broadcast object itself through the same subscribe method; errors are logged,
        /// not raised.
        /// </summary>
        internal async Task UnsubscribeBroadcaster(LocBroadcast obj)
        {
            try
            {
                await Client.SendToServer<TransactionArgs>(SystemConstants.ChannelName[1], InvokMethod.LocSubscribeToThisUser, JsonConvert.SerializeObject(obj));
            }
            catch
            {
                LogMessage("UnsubscribeBroadcaster - Error");
            }
        }


        void RemoveBroadcaster(LocBroadcast obj)
        {
            // A stop for a broadcaster who is not (or no longer) a known friend has nothing to clear.
            if (!LocationHolderDic.TryGetValue(obj.BroadcasterId, out var u))
                return;
            // The Remove args carry the friend so listeners can drop his broadcast pin. This runs
            // inside the lock held by OnInvokeLocBroadcast.
            u.IsLocBroadcasting = false;
            var args = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, u);
            if (OnReceivedLocSubscription != null)
            {
                OnReceivedLocSubscription(obj, args);
            }

            LocBroadcasterDic.Remove(obj.BroadcasterId);
        }
        
        async void OnInvokeLocBroadcast(string JsonStr)
        {




            // Any state other than Start is handled as a stop.
            var obj = JsonConvert.DeserializeObject<LocBroadcast>(JsonStr);
            NotifyCollectionChangedEventArgs args;
            lock (_UsersLock)
            {
                if (obj.BroadcastState == LocBroadcast.EnumBroadcastState.Start)
                {
                    // A start for a broadcaster who is not a known friend is passed over; a second
                    // start for the same broadcaster takes the place of the first.
                    if (!LocationHolderDic.TryGetValue(obj.BroadcasterId, out var u))
                        return;
                    u.IsLocBroadcasting = true;
                    args = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, u);
                    LocBroadcasterDic[obj.BroadcasterId] = obj;
                }
                else
                {
                    RemoveBroadcaster(obj);
                    return;
                }
            }

            // The event is raised after the lock is released, and the NearByUsers update takes
            // it again; args is assigned only on the Start path, which is the only path that gets here.
            if (obj.BroadcastState == LocBroadcast.EnumBroadcastState.Start)
            {
                lock (_UsersLock)
                {
                    if (NearByGroup.IsEnabled)
                    {
                        if (!NearByUsers.Any(sm => sm.Id == obj.BroadcasterId))
                        {
                            // A broadcasting friend who is no longer shown is listed again, but
                            // only while the NearBy group is on.
                            NearByUsers.Add(LocationHolderDic[obj.BroadcasterId]);
                        }
                    }
                }

                if (OnReceivedLocSubscription != null)
                {
                    OnReceivedLocSubscription(obj, args);
                }
            }

        }

    



        #endregion  Server Outgoing Parameters

        #region Outgoing (Incoming From Client)

        /// <summary>
        /// The received time is turned into local time before it is applied. An id missing from
        /// LocationHolderDic makes the indexer throw, and the empty catch swallows it, so updates
        /// from unknown senders are dropped.
        /// </summary>
        void OnUpdateLocation(string JsonStr)
        {
            Device.BeginInvokeOnMainThread(() =>
            {

                try
                {
                    var cdt = JsonConvert.DeserializeObject<InfomLocation>(JsonStr);                   
                    cdt.MyLocation.DateTime = cdt.MyLocation.DateTime.ToLocalTime();
                    LocationHolderDic[cdt.MyId]?.UpdateLocation(cdt.MyLocation);
                }
                catch {
                }

            });

        }



        /// <summary>
        /// Only listed friends are updated; a hidden friend's remote state is ignored.
        /// </summary>
        void OnUpdateRemoteControl(string JsonStr)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (_UsersLock) {
                    var cdt = JsonConvert.DeserializeObject<InfomRemoteControl>(JsonStr);
                    var myf = NearByUsers.FirstOrDefault(s => s.Id == cdt.MyId);
                    if (myf != null)
                        myf.IsRemoteControlOn = cdt.IsRemoteON;
                }
            });

        }

       

        /// <summary>
        /// Both checks run before the switch to the main thread, so a tap is dropped when remote
        /// control is off. When the camera is off, the user is told instead. A picture is taken
        /// only when the sender is in NearByUsers.
        /// </summary>
        void OnUpdateRemoteClick(string JsonStr)
        {
            if (!IsRemoteControlOn)
                return;
            
            if (!IsCamOnPersist)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayInAppToastMessage("You have a remote capture request but your camera is off.", InfoType.info, 3);
                });
                return;
            }
         


            Device.BeginInvokeOnMainThread(() =>
            {
                lock (_UsersLock)
                {
                   
                    var cdt = JsonConvert.DeserializeObject<InfomRemoteClick>(JsonStr);
                    var myf = NearByUsers.SingleOrDefault(s => s.Id == cdt.MyId);
                    if (myf != null)
                    {
                        DisplayInAppToastMessage(string.Format("Tap Received from  {0}", myf.MyName), InfoType.info, 2);
                        TakePictureCommand.Execute(null);
                    }

                }
            });

        }







        void OnReceivedInfo(string json)
        {
            // An empty or whitespace payload is ignored.
            if (string.IsNullOrWhiteSpace(json))
                return;

            // Each name in the list is a request of the server, handled in list order.
            DoConnectServerAsync(JsonConvert.DeserializeObject<List<string>>(json));
        }


     
        #endregion



        /// <summary>
        /// Turns GPS off, disposes the near-by checker and raises OnDisposed with null arguments.
        /// Errors are swallowed, and the finally block always runs the base dispose and clears
        /// _instance.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                GpsSwitch(false);
                NearByChecker?.Dispose();
                NearByChecker = null;
                if (OnDisposed != null)
                    OnDisposed(null, null);

                ContactSearchVM = null;
                _instance = null;
            }
            catch { }
            finally { base.Dispose(); _instance = null; }




        }
        public string ServerMessage
        {
            get { return serverMessage; }
            set { serverMessage = value; 
                RaisePropertyChanged("ServerMessage");
            }
        }

        /// <summary>
        /// The CanExecute value for FireBaseCommand; it is false while a capture is under way.
        /// </summary>
        private bool enableTouch1 = true;
        /// <summary>
        /// With the camera off, it shows a local notification and stops. Otherwise it starts the
        /// platform timer at 250, waits 550 ms, then runs TakePictureCommand with "Save Pic" on a
        /// separate task.
        /// </summary>
        public ICommand FireBaseCommand
        {
            get
            {
                return new Command(async obj =>
                {


                    if (!IsCamOnPersist)
                    {
                        CrossLocalNotifications.Current.Show(ON_CAMERA,"Your camera is off. Turn it on.");                    
                        return;
                    }

                    DependencyService.Get<Services.ITimer>().Start(250);
                    enableTouch1 = false;
                    await Task.Delay(550);


                    await Task.Factory.StartNew(() =>  TakePictureCommand.Execute("Save Pic"));
                    enableTouch1 = true;

                }, (a)=> enableTouch1);
            }
        }

        /// <summary>
        /// Sends the location update first, then shows a seven-second broadcast notice.
        /// </summary>
        void ShowBroadcastingLocation()
        {
            SendUpdateLocOnMyBroadcast();

            DisplayInAppToastMessage("[You are broadcasting your location]", InfoType.broadcast, 7);

        }
        /// <summary>
        /// Case-insensitive; only the new group's name is trimmed. For example, "team" matches
        /// "Team ", but "Team " does not match "team".
        /// </summary>
        bool IsNewGroupName(GroupViewModel g)
        {

            return g.GroupName.ToUpper() == NewGroup.GroupName.Trim().ToUpper();
        }

        /// <summary>
        /// Compares the same way as IsNewGroupName.
        /// </summary>
        bool IsSameAsNewGroupName(GroupViewModel g)
        {

            return g.GroupName.ToUpper() == NewGroup.GroupName.Trim().ToUpper();
        }
        void ClearAllGroups()
        {
            // Clearing raises a Reset on SocialGroups, which its CollectionChanged handler
            // receives.
            SocialGroups.Clear();
        }
        void ClearList()
        {
            SocialGroups.Clear();
        }
        void OpenCamera()
        {
            // Runs the camera stream command with an empty string argument.
            OpenCameraStream.Execute("");
        }

        void OnChatLoaded()
        {
            // Raised because LoadAllEntities may have replaced the collection, so bindings must
            // pick up the new one.
            RaisePropertyChanged("AllGroupsAndUsers");

            ChatLoadFailed = false;
        }

        /// <summary>
        /// Unlike Initialization1, this replaces AllGroupsAndUsers with a new collection. Handlers
        /// and references taken from the old collection stay with it, so this must run before
        /// InitializeCollectionsAndConnect.
        /// </summary>
        bool LoadAllEntities()
        {
             bool isloaded = Dataloader.Load_AllEntities();

            if (isloaded)
            {
             AllGroupsAndUsers = new ObservableCollection<IChat>(Dataloader.AllGroupsAndUsers);
             SocDic = Dataloader.SocDic;

            }

            chatLoadFailed = !isloaded;
            return isloaded;

        }

        /// <summary>
        /// Like Initialization2, but it also points contact search at the current collection. The
        /// handlers are added again on each call.
        /// </summary>
        bool InitializeCollectionsAndConnect()
        {
            if (AllGroupsAndUsers == null)
                AllGroupsAndUsers = new ObservableCollection<IChat>();


            AllGroupsAndUsers.CollectionChanged += AllGroupsAndUsers_CollectionChanged;
            NearByUsers.CollectionChanged += NearByUsers_CollectionChanged;
            ContactSearchVM.SetAllChat(AllGroupsAndUsers);
            ConnectServer();
            return true;
        }

        void ShowNoContactsFound()
        {
            // Shown for five seconds as a contact-type message.
            DisplayInAppToastMessage("No one found in your contacts.", InfoType.contact, 5);
        }

        
    }
}
