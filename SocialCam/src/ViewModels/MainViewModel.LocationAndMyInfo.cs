/*
 * Location sharing and broadcasting, owner profile settings, group membership and captured images
 * are handled here for the main view model. Most setters store a value, raise a property change
 * and then persist it, either through IPreference.UpdateLocalSetting or through
 * Dataloader.Persist_LocPersist. Work started on pool threads or timers is marshalled back with
 * Device.BeginInvokeOnMainThread before it touches bound state. Broadcast state starts with a
 * server request from StartStopBroadcastingCmd or CheckMyBroadcasterInServer, is held in
 * MyBroadcastObj and IsBroadCasting, and viewer reports are only accepted once MyBroadcastObj is
 * set. GPS stays on while either near-by sharing or broadcasting needs it, and is switched through
 * GpsSwitch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocialCam.Models;
using SocialCam.Helpers;
using SocialCam.Services;
using System.Net.Http;

using XamarinMapExt.Models;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region"IChat Functiality"

        /// <summary>
        /// Resolves a contact to a chat entity. It first matches the contact's digits against
        /// existing entity ids; failing that, it adds a new user entity. For example, "+15551234"
        /// becomes "15551234", which is found inside the id "1555-1234-Tab" once the hyphens are
        /// removed. A null contact does nothing.
        /// </summary>
        private void FigureOutSC(SocialContact sc)
        {
            if (sc == null) return;
            // The match is a substring test on the hyphen-free id, and the first entity that
            // contains the digits wins.
            var entity = AllGroupsAndUsers.FirstOrDefault(a => a.Id.Replace("-", "").Contains(sc.FullPhonePlus.Replace("+", "")));
            if (entity != null)
            {
                SelectedEntity = entity; 
                return;
            }

            // The contact search result is preferred over the passed contact; when the search
            // finds nothing, the original contact is used as is.
            var lSocVM = ContactSearchVM.SeachContact(sc.FullPhonePlus.Replace("+", "")).FirstOrDefault();
            if (lSocVM != null)
                sc = lSocVM.SocialContact;

            ProcessSelectedContact(sc);           
            return;
        }

        /// <summary>
        /// Wraps the contact in a new MyInfoViewModel stamped with the current time and adds it on
        /// the main thread. When a message is passed, the message is attached to the entity as new
        /// activity; otherwise the entity is selected.
        /// </summary>
        private void ProcessSelectedContact(SocialContact sc, IMessageItem rMsgVM = null)
        {
            MyInfoViewModel userVM = new MyInfoViewModel(new MyInfo() { MyContact = sc }) { LastUpdate = DateTime.Now };
            Device.BeginInvokeOnMainThread(() =>
            {
                ProcessIChatOperation(userVM, EntityOperation.ADD, true);
                // The lookup by id after the add makes the rest of the code work on whatever
                // entity the collection now holds for that id.
                var lEntity = AllGroupsAndUsers.FirstOrDefault(s => s.Id == userVM.Id);
                if (rMsgVM != null && lEntity != null)
                {
                    rMsgVM.BelongsTo = lEntity;
                    Add_NewActivity_On_Entity(lEntity, rMsgVM, true);                    
                }
                else
                {
                    if(lEntity != null) SelectedEntity = lEntity;
                }
            });
        }

        #endregion

        #region "Location Code"

        // it holds json string of LocCastInfo for LocalBroadcast..
        // this object get populated only when you have already did one broadcast before.
        LocBroadcast MyBroadcastObj { get; set; }        
        public ICommand OpenLocSettingCmd { get; set; }
        public ICommand StartStopGpsCmd { get; set; }        
        public GroupViewModel NearByGroup { get; set; }
        public bool IsGpsON { get; private set; }
        /// <summary>
        /// The flag is recorded before the command runs. If StartStopGpsCmd is not assigned, only
        /// IsGpsON changes.
        /// </summary>
        public void GpsSwitch(bool value)
        {
            IsGpsON = value;
            if (StartStopGpsCmd != null)
                StartStopGpsCmd.Execute(value);
        }

        /// <summary>
        /// Reads both permissions on a pool thread, then stores them on the main thread so the
        /// bound properties notify from the UI thread. When either permission is false, one dialog
        /// names whichever is missing.
        /// </summary>
        public void SetLocationService(bool deviceLocPer1, bool appLocPer1)
        {
            Task.Run(async () =>
            {
                // ---------------------------------------------
                var deviceLocPer = NearBySuscriber.DeviceLocationPrermission();

                var appLocPer = NearByChecker.AppLocPermission();
                // ---------------------------------------------
                Device.BeginInvokeOnMainThread(async () =>
                {
                    DeviceLocPer = deviceLocPer;
                    AppLocPer = appLocPer;
                    // There are three cases: both missing, only the app permission missing, or
                    // only device location off. When both are granted, no dialog is shown.
                    if (!deviceLocPer || !appLocPer)
                    {
                        string lMessage = "";
                        if (!deviceLocPer && !appLocPer)
                            lMessage = "For better experience, Please turn-on [Device Location/GPS] and grant [App Location Permission]."; // both off
                        else if (deviceLocPer && !appLocPer)
                            lMessage = "For better experience, Please grant [App Location Permission]"; // locService is off
                        else if (!deviceLocPer && appLocPer)
                            lMessage = "For better experience, Please turn-on [Device Location/GPS]."; // appservice is off
                        // NewInstance asks DependencyService for a fresh IGeneric for this dialog
                        // rather than the shared one.
                        await DependencyService.Get<IGeneric>(DependencyFetchTarget.NewInstance).Dialog("Device Location", lMessage, "DONE");
                    }
                });
            });            
        }

        /// <summary>
        /// A notification is raised only on a real change, so repeated permission checks with the
        /// same result stay silent.
        /// </summary>
        public bool DeviceLocPer
        {
            get { return deviceLocPer; }
            set
            {
                if (deviceLocPer != value)
                {
                    deviceLocPer = value;
                    RaisePropertyChanged("DeviceLocPer");
                }
            }
        }


        public bool AppLocPer
        {
            get { return appLocPer; }
            set
            {
                if (appLocPer != value)
                {
                    appLocPer = value;
                    RaisePropertyChanged("AppLocPer");
                }
            }
        }

        /// <summary>
        /// This value is computed from the other two properties and raises no change notification
        /// of its own.
        /// </summary>
        public bool IsGPSinUse { get { return AllowedNearBy || IsBroadCasting; } }

        /// <summary>
        /// The state lives in Dataloader.LocationManager, so it is shared with the persisted
        /// location settings. On a change, the setter notifies, fires OnBroadcastTriggerChanged,
        /// adjusts GPS, persists, and clears the viewer label when broadcasting stops.
        /// </summary>
        public bool IsBroadCasting
        {
            get { return Dataloader.LocationManager.IsBroadcasting; }
            set
            {  
                if(Dataloader.LocationManager.IsBroadcasting != value)
                {
                    Dataloader.LocationManager.IsBroadcasting = value;
                    RaisePropertyChanged("IsBroadCasting");
                    if (OnBroadcastTriggerChanged != null)
                        OnBroadcastTriggerChanged(value);

                    // Starting a broadcast turns GPS on if it is off. When stopping, GPS is
                    // switched off only if near-by sharing is not allowed or the near-by checker
                    // is sleeping. For example, stopping while AllowedNearBy is true and the
                    // checker is awake leaves GPS on.
                    if (value && !IsGpsON)
                        GpsSwitch(true);
                    else if (!value)
                    {
                        // If Gps in use due to other things, do not set it off.
                        if (!AllowedNearBy ||NearByChecker.IsSleeping)
                            GpsSwitch(false);
                    }

                    // Persisting happens after the GPS switch, so the saved state reflects the new
                    // broadcast flag.
                    Dataloader.Persist_LocPersist();
                    // if broadcasting off, clear viewer
                    if (!value) MyViewerCount = "";
                }
            }
        }

        /// <summary>
        /// The value mirrors NearByGroup.IsEnabled, so NearByGroup must be assigned before this
        /// property is read or written. Enabling turns GPS on; disabling turns it off only when no
        /// broadcast is running.
        /// </summary>
        public bool AllowedNearBy
        {
            get { return NearByGroup.IsEnabled; }
            set
            {
                if (NearByGroup.IsEnabled != value)
                {
                    NearByGroup.IsEnabled = value;
                    RaisePropertyChanged("AllowedNearBy");
                    if (value && !IsGpsON)
                        GpsSwitch(true);
                    else if (!value && !IsBroadCasting)
                        GpsSwitch(false);
                    // The setting is saved as "True" or "False" under "AllowedGPS", which is the
                    // text of bool.ToString.
                    DependencyService.Get<IPreference>().UpdateLocalSetting("AllowedGPS", value.ToString());
                                        
                    // Off, the users in this phone's groups are told bye and the groups are left; on,
                    // they are joined again.
                    if(!value)
                    {
                        // The dialog and the clearing of near-by users are queued on the main
                        // thread, while TurnOffGroupsFunc runs right away. Turning the setting on
                        // instead replays SocialGroups_CollectionChanged with null event args.
                        OnTurnoffNearBy();
                        TurnOffGroupsFunc();
                    }
                    else
                        SocialGroups_CollectionChanged(this, null);
                    
                }
            }
        }

        /// <summary>
        /// Each near-by user is marked offline before the list is emptied, so any other holder of
        /// those objects sees them as offline.
        /// </summary>
        private void ClearNearByUsers()
        {
            NearByUsers.ForEach(a => { a.IsOnline = false; });
            NearByUsers.Clear();
        }

        /// <summary>
        /// The near-by list is cleared only after the user dismisses the dialog, because the clear
        /// follows the awaited Dialog call.
        /// </summary>
        private void OnTurnoffNearBy()
        {                        
            Device.BeginInvokeOnMainThread(async () =>
            {
                var msg = "You have stopped location sharing with SocialCam. As a result, you won't be able get other users within your area. "+
                    "You can re-enable sharing from Setting by turning off [Hide me from all users]";
                await DependencyService.Get<IGeneric>(DependencyFetchTarget.NewInstance).Dialog("Device Location", msg, "ACK");
                ClearNearByUsers();
            });
        }

        #endregion

        #region "Viewer list is being implemented here"

        /// <summary>
        /// The id is built as phone, a fixed "-0101-" segment, then the device title. For example,
        /// phone "15551234" and title "Tab" give "15551234-0101-Tab".
        /// </summary>
        public string MyBroadcastingGrpId { get { return $"{MyInfo.FullPhone}-0101-{MyInfo.DeviceTitle}"; } }

        /// <summary>
        /// There is no change check here, so every assignment, even of the same radius, writes the
        /// location settings again.
        /// </summary>
        public double MyRadius
        {
            get { return Dataloader.LocationManager.Radius; }
            set
            {
                Dataloader.LocationManager.Radius = value; ;
                Dataloader.Persist_LocPersist();
            }
        }

        public double ZoomLevel
        {
            get { return Dataloader.LocationManager.Zoom; }
            set
            {
                Dataloader.LocationManager.Zoom = value;
                Dataloader.Persist_LocPersist();
            }
        }

        /// <summary>
        /// Holds either the count label "Viewer: [n] " or a multi-line name list, and ViewerLstCmd
        /// switches between the two. Every set notifies.
        /// </summary>
        public string MyViewerCount
        {
            get { return myViewerCount; }
            set
            {
                myViewerCount = value;
                RaisePropertyChanged("MyViewerCount");
            }
        }

        /// <summary>
        /// Holds the viewer ids from the last "VIEWER" message. It stays null until one arrives,
        /// and HasViewer treats null as no viewers.
        /// </summary>
        private List<string> Viewers { get; set; }

        public bool HasViewer{ get { if (Viewers != null && Viewers.Count > 0) return true; else return false;} }     

        /// <summary>
        /// Runs on the main thread and is ignored until MyBroadcastObj exists. Only INFO_TYPE
        /// "VIEWER" updates the viewers. For example, the Message ["a","b"] gives Viewers of two
        /// entries and the label "Viewer: [2] ". Parse errors are swallowed, and OnViewerChanged
        /// still fires with the current HasViewer.
        /// </summary>
        private void OnReceiveMyBroadcastInfo(string JsonStr)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Got info, but no broadcaster, so ignore it.
                if (MyBroadcastObj == null) return;

                try
                {
                    var infoObj = JsonConvert.DeserializeObject<LocCastInfo>(JsonStr);
                    if (infoObj.INFO_TYPE == "VIEWER")
                    {
                        // Message is turned back into JSON text with ToString, then parsed as a
                        // list of id strings.
                        Viewers = JsonConvert.DeserializeObject<List<string>>
                        (infoObj.Message.ToString());
                        MyViewerCount = $"Viewer: [{Viewers.Count}] ";
                    }
                }
                catch { }
                finally
                {
                    // Fire event when viewer changed.
                    if(OnViewerChanged != null)
                       OnViewerChanged(HasViewer);
                }
                return;
            });
        }

        /// <summary>
        /// Sends the current location for the existing broadcast on a pool thread, only while
        /// MyBroadcastObj reports that it is broadcasting. The broadcaster id from MyBroadcastObj
        /// is reused. Any exception ends the attempt without a message.
        /// </summary>
        public void SendUpdateLocOnMyBroadcast()
        {
            Task.Run(() =>
            {
                try
                {
                    if (!MyBroadcastObj.IsBroadCasting)
                        return;

                    GpsLocation mLoc = MyInfo.MyLocation;
                    if (mLoc == null)
                    {
                        DisplayInAppToastMessage("Not found valid location to start broadcast.", InfoType.imp, 5);
                        return;
                    }                        

                    // ToUniversalTime converts Local and Unspecified times. A value that is
                    // already Utc comes back unchanged, so repeated sends don't shift the time.
                    mLoc.DateTime = mLoc.DateTime.ToUniversalTime();                    
                    string messageToBroadcast = JsonConvert.SerializeObject(new LocBroadcast()
                    {
                        BroadcasterId = MyBroadcastObj.BroadcasterId, InitalLocation = mLoc
                    });                    
                    Client.SendToServer("UpdateLocOnMyBroadcast", messageToBroadcast);
                }
                catch { }                    
            });
        }


        /// <summary>
        /// A new Command is built on each read. The command toggles the label: when it shows
        /// "Viewer:", it becomes "[Viewer]" followed by one "➩Name" line per viewer, and otherwise
        /// it is reset to the count. allowTap1 is false while the command runs.
        /// </summary>
        public ICommand ViewerLstCmd
        {
            get
            {
                return new Command((obj) =>
                {
                    allowTap1 = false;
                    try
                    {
                        if (MyViewerCount.Contains("Viewer:")) // user wants to see names
                        {
                            string nameList = "[Viewer]";
                            foreach (var viewer in Viewers)
                            {
                                // Each viewer id, with hyphens removed, is looked up in contact
                                // search. First throws when nothing matches, and the catch below
                                // then leaves the label as it was last set.
                                var name = ContactSearchVM.SeachContact(viewer.Replace("-", "")).First().ShortFirstName;

                                name = "➩" + name;
                                nameList = String.Join(Environment.NewLine, nameList, name);
                                MyViewerCount = nameList;
                            }                            
                        }
                        else // set to original
                            MyViewerCount = $"Viewer: [{Viewers.Count}] ";

                    }
                    catch { }
                    allowTap1 = true;
                }, (a) => { return allowTap1; });
            }
            
        }

        /// <summary>
        /// Asks the server for an existing broadcast of this user and copies its flag into
        /// IsBroadCasting. That assignment triggers the setter's GPS, persistence and event side
        /// effects.
        /// </summary>
        public void CheckMyBroadcasterInServer()
        {
            Task.Run((async () =>
            {
                string JsonStr = await Client.GetFromServer("CheckMyBroadcasterIfExists");

                MyBroadcastObj = JsonConvert.DeserializeObject<LocBroadcast>(JsonStr);
                IsBroadCasting = MyBroadcastObj.IsBroadCasting;
                // A broadcast still on (the app restarted) sends each fix again, as a broadcast
                // started by hand does.
                if (IsBroadCasting)
                {
                    // Unsubscribing first keeps exactly one handler even if this runs more than
                    // once. Each later "BackgroundTaskCompleted" location then goes to
                    // BroadcastFunc.
                    MessagingCenter.Unsubscribe<GpsLocation>(this, "BackgroundTaskCompleted");
                    MessagingCenter.Subscribe<GpsLocation>(this, "BackgroundTaskCompleted", (loc) => BroadcastFunc(loc));
                }
            }));
        }

        #endregion

        #region "Broadcast Button Command"

        /// <summary>
        /// allowTap is false while the command runs. With no server connection, only a toast is
        /// shown. Starting sends a request and may open the group frame; stopping sends the command
        /// parameter's text. Any exception is shown for ten seconds with its stack trace and the
        /// current MyBroadcastObj as JSON.
        /// </summary>
        public ICommand StartStopBroadcastingCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    try
                    {
                        allowTap = false;

                        if (!IsConnected)
                        {
                            DisplayInAppToastMessage("No server connection.", InfoType.imp, 5);
                            return;
                        }

                        // Collect Subscriber
                        var selectedContacts = ContactSearchVM.SelectedContactsFullPhone;


                        // Start Broadcast,
                        if (IsBroadCasting == false)
                        {
                            {
                                // The start request carries this user's phone as broadcaster and
                                // the phones selected in contact search as subscribers.
                                // IsBroadCasting is not changed here.
                                var reqStr = JsonConvert.SerializeObject(new LocBroadcast()
                                {
                                    BroadcasterId = MyInfo.FullPhone,
                                    Subscriber = selectedContacts
                                });

                                Client.SendToServer("StartStopBroadcasting", reqStr);
                            }

                            // Go to frame, create/enter in group GRP0101
                            if (GroupMessage != "") // ✪ One to One✪  always has something.
                            {
                                IsFrameVisible = true;
                                // if no groups, show create group
                                IsCreateGroupVisible = true;
                                IsEnterGroupVisible = false;
                            }

                            // Start IsBroadCasting when you got acknowledge.
                        }
                        else // Stop Broadcasting
                        {
                            Client.SendToServer("StartStopBroadcasting", obj.ToString());
                        }

                    }
                    catch (Exception e)
                    {
                        DisplayInAppToastMessage((e.Message + e.StackTrace) + " broadcast issue" + JsonConvert.SerializeObject(MyBroadcastObj), InfoType.imp, 10);
                    }
                    finally
                    {
                        // The finally block re-enables the command on every path, including the
                        // early return when there is no connection.
                        allowTap = true;
                    }
                }, (a) => { return allowTap; });
            }
        }

        #endregion

       
        #region "Popup Support - Broadcast"
        /// <summary>
        /// "#OutPopup#" stops an active broadcast through BroadcastingCmd, or else opens the popup.
        /// "#InPopup#" closes it. Any other parameter does nothing.
        /// </summary>
        public ICommand BroadcastPopupCmd
        {
            get
            {
                return new Command((obj) =>
                {                   
                    allowTap1 = false;
                    try
                    {
                        var wanted = obj.ToString();
                        if (wanted == "#OutPopup#")
                        {
                            if (IsBroadCasting) // if already broadcasting
                            {
                                BroadcastingCmd.Execute("#StopBroadcasting#");
                            }
                            else
                                BroadcastPopup = true;
                        }
                        else if (wanted == "#InPopup#")
                        {
                            BroadcastPopup = false;
                        }
                    }
                    catch (Exception e)
                    {
                        DisplayInAppToastMessage(e.Message, InfoType.info, 10);
                    }
                    allowTap1 = true;
                }, (a) => { return allowTap1; });
            }
        }
        #endregion
      
        #region "Start Broadcast support"

        /// <summary>
        /// On a change, opening shows contact search with the previous subscribers preselected when
        /// MyBroadcastObj has them, and closing hides the search.
        /// </summary>
        public bool BroadcastPopup
        {
            get { return broadcastPopup; }
            set
            {
                if (broadcastPopup != value)
                {
                    broadcastPopup = value;
                    RaisePropertyChanged("BroadcastPopup");

                    List<string> lSubscriber = null;
                    if (MyBroadcastObj != null && MyBroadcastObj.Subscriber != null)
                        lSubscriber = MyBroadcastObj.Subscriber;
                    if (value)
                    {
                        ContactSearchVM.OpenSeachControl(true, (isGood) =>
                        {
                            // Whatever the result of the search, its callback sets the popup to
                            // false, which re-enters this setter and closes the search control.
                            BroadcastPopup = false;
                        }, lSubscriber);
                    }
                    else
                        ContactSearchVM.CloseSeachControl();
                }
            }
        }

        #endregion

        #region "My Infromation Zone"

        public bool NeverAskForSocialCamGrp { get; private set; }
        public string MyNumber { get { return MyInfo.FullPhone; } }
        /// <summary>
        /// On the first edit, a delayed save is started. Later edits only update myName, because
        /// isNameChanged stays true until the timer fires, so a burst of typing is saved once.
        /// </summary>
        public string MyName
        {
            get { return myName; }
            set
            {
                if (myName != value)
                {
                    myName = value;
                    RaisePropertyChanged("MyName");

                    if (!isNameChanged)
                    {
                        isNameChanged = true;
                        NameChanged();
                    }
                }
            }
        }

        #region"Name Changed in past minute"
        /// <summary>
        /// A one-shot 15-second timer: returning false stops it. Words come from splitting on
        /// spaces with blanks dropped; the first word becomes the first name and the last word the
        /// last name, and middle words are not kept. For example, "  Ann Marie Lee " gives "Ann"
        /// and "Lee", and "Ann" alone gives an empty last name.
        /// </summary>
        private void NameChanged()
        {
            Device.StartTimer(new TimeSpan(0, 0, 15), () =>
            {
                if (isNameChanged)
                {
                    // A name made only of spaces yields no words, so nothing is saved, but the
                    // flag is still reset below.
                    var mNames = myName.Split(' ').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                    if (mNames.Count > 0)
                    {
                        var fName = mNames[0];
                        string lName = string.Empty;
                        if (mNames.Count > 1) lName = mNames[mNames.Count - 1];

                        MyInfo.UpdateName(fName, lName);

                        // The whole contact is stored as JSON under "OwnerInfo", the same key the
                        // profile picture update writes.
                        DependencyService.Get<IPreference>().UpdateLocalSetting("OwnerInfo", JsonConvert.SerializeObject(MyInfo.MyContact));
                    }
                    isNameChanged = false;
                }
                return false; // runs again? True or False
            });
        }

        #endregion

        #region "Profie Pic worth 1K words"
        public string MyProfilePic { get { return MyInfo.ProfilePicStr; } }

        /// <summary>
        /// With DoSet false, the confirmation handler is asked with a SetProfilePicM, provided an
        /// image is current and a handler is set. With DoSet true, the current image's URL becomes
        /// the profile picture and the contact is saved. An empty URL only shows a toast.
        /// Exceptions are swallowed.
        /// </summary>
        public void SetProfilePic(bool DoSet)
        {
            try
            {
                if (!DoSet && CurrentSocialImage != null && ConfirmationBoxObj != null)
                    ConfirmationBoxObj(new SetProfilePicM());

                else if (DoSet && CurrentSocialImage != null)
                {
                    var url = CurrentSocialImage.URL;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        MyInfo.UpdateProfiePic(url);
                        RaisePropertyChanged("MyProfilePic");
                        DependencyService.Get<IPreference>().UpdateLocalSetting("OwnerInfo", JsonConvert.SerializeObject(MyInfo.MyContact));
                    }
                    else
                        DisplayInAppToastMessage("Pic has not uploaded yet.", InfoType.info, 5);
                }
            }
            catch { }
        }

        #endregion

        #region"Quality Slider"
        
        /// <summary>
        /// The label bands are: 80 and above SAME, 60 to 79 HIGH, 40 to 59 MEDIUM, and below 40
        /// LOW. For example, 65 gives "HIGH".
        /// </summary>
        public string QualityTxt
        {
            get
            {
                var lQual = "";
                if (QualityValue >= 80)
                    lQual = "SAME";
                else if (QualityValue >= 60 && QualityValue < 80)
                    lQual = "HIGH";
                else if (QualityValue >= 40 && QualityValue < 60)
                    lQual = "MEDIUM";
                else if (QualityValue < 40)
                    lQual = "LOW";
                return lQual;
            }
        }

        /// <summary>
        /// Only a different value strictly above DataLoader.MIN_QUALITY_VALUE is stored and saved
        /// under "PicQuality". QualityValue is notified even when the value is rejected, so a bound
        /// control re-reads the kept value.
        /// </summary>
        public int QualityValue
        {
            get { return qualityValue; }
            set
            {
                if (qualityValue != value && value > DataLoader.MIN_QUALITY_VALUE)
                {
                    qualityValue = value;
                    RaisePropertyChanged("QualityTxt");
                    DependencyService.Get<IPreference>().UpdateLocalSetting("PicQuality", qualityValue.ToString());
                }
                    RaisePropertyChanged("QualityValue");
            }
        }

        #endregion

        #region"Transparency Fader Slider"

        /// <summary>
        /// Values above 120 are clamped to 120, values from 30 to 120 are taken, and values below
        /// 30 leave the field unchanged. For example, 150 stores 120, while 20 keeps the old value.
        /// Whenever the stored value lies in 30 to 120, it is written to "RemoteTimeInSec".
        /// </summary>
        public int RemoteTimeInSec
        {
            get { return remoteTimeInSec; }
            set
            {
                if (remoteTimeInSec != value)
                {
                    if (value > 120)
                    {
                        remoteTimeInSec = 120;
                        RaisePropertyChanged("RemoteTimeInSec");
                    }
                    else if (value >= 30)
                    {
                        remoteTimeInSec = value;
                        RaisePropertyChanged("RemoteTimeInSec");
                    }
                    if (remoteTimeInSec >= 30 && remoteTimeInSec <= 120)
                        DependencyService.Get<IPreference>().UpdateLocalSetting("RemoteTimeInSec", remoteTimeInSec.ToString());
                }

            }
        }
        #endregion

        #region "Connection check setting"

        /// <summary>
        /// A change is saved under "AllowConnect". Turning it on calls ConnectServer. Turning it
        /// off starts Client.StopAsync without awaiting it, so IsConnected becomes false at once.
        /// </summary>
        public bool AllowConnect
        {
            get { return allowConnect; }
            set
            {
                if (allowConnect != value)
                {
                    allowConnect = value;
                    RaisePropertyChanged("AllowConnect");
                    DependencyService.Get<IPreference>().UpdateLocalSetting("AllowConnect", allowConnect.ToString());
                                        
                    if (value)
                        ConnectServer();
                    else
                    {
                        Client.StopAsync();
                        IsConnected = false;
                    }
                }
            }
        }

        #endregion

        #region "GroupMessage"


        public string GroupMessage
        {
            get { return groupMessage; }
            set
            {
                groupMessage = value;
                RaisePropertyChanged("GroupMessage");
            }
        }

        #endregion

        #region"Group Zone"

        /// <summary>
        /// These visibility and progress flags notify on every assignment, with no change check.
        /// </summary>
        public bool IsFrameVisible
        {
            get { return isFrameVisible; }
            set
            {
                isFrameVisible = value;
                RaisePropertyChanged("IsFrameVisible");
            }
        }
        public bool IsCreateGroupVisible
        {
            get { return isCreateGroupVisible; }
            set
            {
                isCreateGroupVisible = value;
                RaisePropertyChanged("IsCreateGroupVisible");
            }
        }

        public bool IsEnterGroupVisible
        {
            get { return isEnterGroupVisible; }
            set
            {
                isEnterGroupVisible = value;
                RaisePropertyChanged("IsEnterGroupVisible");
            }
        }

        public bool IsProcessing
        {
            get { return isProcessing; }
            set
            {
                isProcessing = value;
                RaisePropertyChanged("IsProcessing");
            }
        }

        /// <summary>
        /// Group ids are compared as strings with SystemConstants.SocialCamGrpId.
        /// </summary>
        public bool NoSocialCamGrp => !SocialGroups.Any(g => g.ID.ToString() == SystemConstants.SocialCamGrpId);

        /// <summary>
        /// Reading this also sets GroupMessage: a count of one clears it, and a count equal to
        /// MAX_GROUP_COUNT sets the limit text. Other counts leave it unchanged. The result is true
        /// only below MAX_GROUP_COUNT.
        /// </summary>
        public bool AllowAddGroup
        {
            get
            {
                var lCount = SocialGroups.Count;
                if (lCount == 1)
                    GroupMessage = "";
                else if (lCount == MAX_GROUP_COUNT)
                    GroupMessage = "You are allowed to enroll into 3 groups only.";
                return lCount < MAX_GROUP_COUNT;
            }
        }

        public GroupViewModel NewGroup
        {
            get { return newGroup; }
            set
            {
                newGroup = value;
                RaisePropertyChanged("NewGroup");
            }
        }

        public ICommand CreateGroupByMethodCmd
        {
            get
            {
                return new Command(async (obj) =>
                {

                    // The length check counts spaces, so "A" or blank text is rejected while " A"
                    // passes. The server reply is not used.
                    if (string.IsNullOrWhiteSpace(NewGroup.GroupName) || NewGroup.GroupName.Length < 2)
                        DisplayInAppToastMessage("Group name length should be at least two characters.", InfoType.imp, 10);
                    else
                    {
                        IsProcessing = true;
                        await ProcessGroupByMethod("CreateGroup", NewGroup);                                                

                        CloseBlindGrid();
                        IsProcessing = false;
                    }
                });
            }
        }

        /// <summary>
        /// The parameter "ReJoin" selects the "ReJoinGroup" server method; any other parameter
        /// selects "EnterGroup". Both use NewGroup's id.
        /// </summary>
        public ICommand EnterGroupByMethodCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    IsProcessing = true;
                    if (obj.ToString() != "ReJoin")
                       await ProcessGroupByMethod("EnterGroup", NewGroup);
                    else
                       await ProcessGroupByMethod("ReJoinGroup", NewGroup);

                    CloseBlindGrid();
                    IsProcessing = false;
                });
            }
        }
        
        public ICommand RemoveNewGroupByMethodCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    IsProcessing = true;
                    await DeleteGroup(NewGroup); 
                    IsProcessing = false;
                });
            }
        }

        public async Task DeleteGroup(GroupViewModel grp)
        {
            await UserDeleteSelectedGroup(grp);
        }

        /// <summary>
        /// Toggles only the local IsEnabled flag of the group whose id text matches the parameter,
        /// then shows a two-second toast. Blank or unknown ids do nothing.
        /// </summary>
        public ICommand EnaDisGroupCmd
        {
            get
            {
                return new Command((obj) =>
                {
                    var GrpId = obj.ToString();
                    if (string.IsNullOrWhiteSpace(GrpId)) return;
                    var lGrp = SocialGroups.FirstOrDefault(g => g.ID.ToString() == GrpId);
                    if(lGrp != null)
                    {
                        lGrp.IsEnabled = (!lGrp.IsEnabled);
                        DisplayInAppToastMessage($"Group {lGrp.GroupName} is {(lGrp.IsEnabled ? "enabled": "disabled")}.", InfoType.info, 2);
                    }
                });
            }
        }
        
        /// <summary>
        /// "STARTUP" asks a yes/no question and runs this command again with "YES" or "NO". "NO"
        /// shows a toast and saves the refusal so the question is not asked again. Any other value
        /// joins the group after an info dialog. IsProcessing is cleared after each branch.
        /// </summary>
        public ICommand AddSocialCamGrpByDialogCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    switch (obj.ToString())
                    {
                        case "STARTUP":
                            {
                                var result = await DependencyService.Get<IGeneric>(DependencyFetchTarget.NewInstance).Confirm_YN_Dialog("Join Group", "Wanna enroll into [Social Camera Group]?", "YES", "NO");
                                if (result == true)
                                    AddSocialCamGrpByDialogCmd.Execute("YES");
                                else
                                    AddSocialCamGrpByDialogCmd.Execute("NO");
                            }
                            break;
                        case "NO":
                            DisplayInAppToastMessage("OK, Please keep an eye on [Social Camera Group] to stay in communication with other users.", InfoType.info, 10);
                            NeverAskForSocialCamGrp = true;
                            DependencyService.Get<IPreference>().UpdateLocalSetting("NeverAskForSocialCamGrp", NeverAskForSocialCamGrp.ToString());
                            break;
                        default:
                            NewGroup.GroupName = "Social Camera Group"; // Group Name when you want to join officail group.
                            await DependencyService.Get<IGeneric>(DependencyFetchTarget.NewInstance).Dialog("Info", "You are about to join [Social Camera Group]. This group is for general announcement and " +
                                "news related to all users in square brackets.", "Join");                            
                            // Passing SystemConstants.SocialCamGrpId as arg1 overrides NewGroup's
                            // id, so the fixed group is entered whatever NewGroup holds.
                            await ProcessGroupByMethod("EnterGroup", NewGroup, SystemConstants.SocialCamGrpId);
                            break;                                                    
                    }

                    IsProcessing = false;                    
                });
            }
        }

        #region"Open Application in Respective Store"

        /// <summary>
        /// "AND", "IOS" and "WIN" each open the matching store page through Device.OpenUri. Any
        /// other parameter does nothing.
        /// </summary>
        public ICommand OpenAppUriCmd
        {
            get
            {
                return new Command((obj) =>
                {
                    if (obj.ToString() == "AND") // Android
                    {
                        Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=com.example.SocialCam"));
                    }
                    else if (obj.ToString() == "IOS") // IOS
                    {
                        Device.OpenUri(new Uri("https://itunes.apple.com/us/app/socialcam/id91323107?mt=8"));
                    }
                    else if (obj.ToString() == "WIN") // Windows
                    {
                        Device.OpenUri(new Uri("https://www.microsoft.com/en-us/store/p/socialcam/9NBLGGH510HK"));
                    }
                });
            }
        }

        #endregion

        /// <summary>
        /// Posts one group action to the server. Method is the server method name, and the argument
        /// is arg1 if given, else the group's id as text. For example, "EnterGroup" with no arg1
        /// and id 42 sends Args "42". On any failure, a toast is shown and null is returned.
        /// </summary>
        protected async Task<TransactionArgs> ProcessGroupByMethod(string Method, GroupViewModel grp, string arg1 = null)
        {
            try
            {
                // ----------- Join TO enter in the group and update Member Info-----------
                // CreateGroup = {GroupID}
                // EnterGroup = {GroupID}
                // ---------------------------------------------------------
                var args = new TransactionArgs() { Args = arg1 ??  grp.ID.ToString() };
                // The request waits for the server reply, and the reply is deserialized as
                // TransactionArgs.
                string JsonObjStr = await Client.GetFromServer(Method, JsonConvert.SerializeObject(args));
                return JsonConvert.DeserializeObject<TransactionArgs>(JsonObjStr);
            }
            catch
            {
                DisplayInAppToastMessage("Server Busy. Try Later.", InfoType.imp, 5);
                return null;
            }
        }

        #endregion

        #region"Extension"

        /// <summary>
        /// Removes the group whose id text matches and announces it. A blank or unknown id does
        /// nothing.
        /// </summary>
        public void OnRemoveGroup(string GrpId)
        {
            if (string.IsNullOrWhiteSpace(GrpId)) return;
            var lGrp = SocialGroups.FirstOrDefault(g => g.ID.ToString() == GrpId);
            if (lGrp != null)
            {
                ProcessIChatOperation(lGrp, EntityOperation.REMOVE, false);
                ToastMessageCommand.Execute($"Group {lGrp.GroupName} deleted.");
            }
        }

        /// <summary>
        /// Replaces SocialGroups with the server's full list. Parsing happens on the calling
        /// thread; the clear and the re-adds run on the main thread.
        /// </summary>
        public void OnReceivedYourGroups(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            var reqRes = JsonConvert.DeserializeObject<TransactionArgs>(json);
            if (reqRes != null)
            {
                // reqRes.Obj is turned back into JSON with ToString, then parsed as a list of
                // GroupViewModel.
                var allgrps = JsonConvert.DeserializeObject<List<GroupViewModel>>(reqRes.Obj.ToString());
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SocialGroups.Clear();
                        foreach (var g in allgrps)
                        {
                            g.IsOnline = true;
                            g.IsEnabled = true;
                            g.CreatedOn = g.CreatedOn.ToLocalTime();
                            g.Message = "In";
                            ProcessIChatOperation(g, EntityOperation.ADD, false);
                        }
                    });                    
            }            
        }

        /// <summary>
        /// The filter is evaluated again on each enumeration, so it always reflects the current
        /// AllGroupsAndUsers.
        /// </summary>
        private IEnumerable<IChat> OnlyGroups
        {
            get { return AllGroupsAndUsers.Where(ss => ss.Type == ItemType.Group); }
        }

        /// <summary>
        /// Builds a warning on the main thread and shows it for seven seconds. It then starts the
        /// join prompt, unless the user already has the fixed group or has refused it.
        /// </summary>
        internal void WarnBeforeCapture()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                string lMessage = String.Empty;
                if (SocialGroups.Count > 0) lMessage = "You are enrolled in the group.";
                if (!ShowPreviewPersist) lMessage = String.Join(Environment.NewLine, "Preview is disabled.", lMessage);

                if (!string.IsNullOrWhiteSpace(lMessage))
                {
                    // With preview disabled and a group joined, the text reads "Warning: Before
                    // you take picture.", then "Preview is disabled.", then "You are enrolled in
                    // the group.", each on its own line.
                    lMessage = string.Format("Warning: Before you take picture.{0}{1}", Environment.NewLine, lMessage);
                    DisplayInAppToastMessage(lMessage, InfoType.info, 7);
                }

                // This will popup everytime program starts, since we are not allowed to join automatically.
                if (NoSocialCamGrp && !NeverAskForSocialCamGrp)
                    AddSocialCamGrpCmd.Execute("STARTUP");
            });
        }

        public void CloseBlindGrid()
        {
            IsCreateGroupVisible = false;
            IsEnterGroupVisible = false;
            IsFrameVisible = false;
        }

        #region"Image ready to be send"

        /// <summary>
        /// This reads the backing field, and the CurrentSocialImage setter raises its change.
        /// </summary>
        public bool ShowImageMenu => (currentSocialImage != null);
        public ObservableCollection<ImageViewModel> SocialImages { get; set; }

        /// <summary>
        /// Notifications fire only on a change, but CurrentImage is pushed on every set, so
        /// re-setting the same image refreshes the preview once LockPreview is off.
        /// </summary>
        public ImageViewModel CurrentSocialImage
        {
            get { return currentSocialImage; }
            set
            {
                if (currentSocialImage != value)
                {
                    currentSocialImage = value;                    
                    RaisePropertyChanged("CurrentSocialImage");
                    RaisePropertyChanged("ShowImageMenu");
                }
                if (currentSocialImage != null)
                    CurrentImage = currentSocialImage.MyImage;
                else CurrentImage = null;
            }
        }

        /// <summary>
        /// While LockPreview is true, assignments are ignored, which keeps the shown preview in
        /// place until UpdateCurrentImage unlocks it.
        /// </summary>
        public ImageSource CurrentImage
        {
            get { return currentImage; }
            set
            {
                if (!LockPreview)
                {
                    currentImage = value;
                    RaisePropertyChanged("CurrentImage");
                }
            }
        }

        public string CamMessage
        {
            get { return camMessage; }
            set
            {
                camMessage = value;
                RaisePropertyChanged("CamMessage");
            }
        }

        public void FromCamViewRenderer(string msg)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayInAppToastMessage(msg, InfoType.camera, 5);
            });
        }

        /// <summary>
        /// With zero cameras, LblCamera is set to NO_CAMERA. Otherwise the camera bar is shown only
        /// on the "Windows" or "UWP" platforms, and other platforms are left unchanged.
        /// </summary>
        public void CamCount(int count)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (count == 0)
                    LblCamera = NO_CAMERA;

                else if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == "UWP")
                {
                    ShowCameraBar = true;
                }
            });
        }

        /// <summary>
        /// Finds an image by exact DevicePath. A blank path returns null without searching.
        /// </summary>
        private ImageViewModel IsExistsImageVM(string devicePath)
        {
            if (string.IsNullOrWhiteSpace(devicePath)) return null;

            return SocialImages.FirstOrDefault(si => si.DevicePath == devicePath);
        }

        internal void UpdateCurrentImage(ImageViewModel selectedOne)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                LockPreview = false;
                CurrentSocialImage = selectedOne;
            });
        }

        /// <summary>
        /// Selection happens before the add, both inside the same main-thread call.
        /// </summary>
        public void Add_New_SocialImage(ImageViewModel newImage, bool MakeSelected = true)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (MakeSelected) CurrentSocialImage = newImage;
                SocialImages.Add(newImage);
            });
        }

        #region"Share OR Delete"

        public void OnShareCurrentSocialImage()
        {
            StartUploadProcess(currentSocialImage);           
        }

        /// <summary>
        /// Finds the collection's entry for the current image's path. If the upper-cased path
        /// contains "SOR_", the image is deleted at once. Other images are handed to the
        /// confirmation handler; with no handler, nothing happens. Exceptions are swallowed.
        /// </summary>
        public void OnDeleteCurrentSocialImage()
        {
            try
            {
                var image = IsExistsImageVM(CurrentSocialImage.DevicePath);
                if (!string.IsNullOrWhiteSpace(image?.DevicePath))
                {
                    if (image.DevicePath.ToUpper().Contains("SOR_")) // system generaed image, no confirmation.
                        DeleteThisImage(image);

                    else if (ConfirmationBoxObj != null)
                    {
                        // The preview is locked before the confirmation is shown, so CurrentImage
                        // cannot change while the user decides.
                        LockPreview = true;
                        ConfirmationBoxObj(image);
                    }
                }
            }
            catch { }
        }
        #endregion

        #endregion
        #endregion
        #endregion
    }
}
