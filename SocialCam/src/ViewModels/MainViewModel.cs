/*
 * Chat side of the app's main view model: it tracks which chat is selected, sends text, picture
 * and location messages through the hub client, and handles what the hub pushes back (incoming
 * messages, delivery and seen receipts, typing notices, group changes). AllGroupsAndUsers is the
 * master list of chats, and its CollectionChanged handler keeps SocialGroups and NearByUsers in
 * step with it. Paths that must not touch those two lists detach the handler around their change
 * and attach it again afterwards. Hub callbacks arrive off the main thread, so any change to bound
 * state is posted back through Device.BeginInvokeOnMainThread. Chats and the SocDic index are
 * stored through IPreference, so they can be loaded again on the next start.
 */
#region Using
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using SocialCam.Models;
using XamarinMapExt.Models;
using Xamarin.Forms.Labs.Services.Media;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SocialCam.Views;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Windows.Input;
using SocialCam.Services;
using Xamarin.Forms.Labs.Services.Geolocation;
#endregion

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Raised by IchatToMapCmd with a TappedEventArgs wrapping the chosen friend's pin, just
        /// before the view switches to "MapPage".
        /// </summary>
        public Action<object, EventArgs> MapEntitySelected;
        private bool deviceLocPer;
        private bool appLocPer;
        private string myViewerCount;
        private bool broadcastPopup;
        public Action ExitOnBroadcast;
        /// <summary>
        /// Upper bound on groups, exposed as a constant.
        /// </summary>
        public const int MAX_GROUP_COUNT = 3;
        private bool isNameChanged;
        private string myName;
        private int qualityValue;
        private bool isFrameVisible;
        private bool isCreateGroupVisible;
        private bool isEnterGroupVisible;
        private bool isProcessing;
        private GroupViewModel newGroup;
        private const string NO_CAMERA = "No Camera";
        private const string OFF_CAMERA = "Turn off Camera";
        private const string ON_CAMERA = "Turn on Camera";
        private const string THUMB = "_thumb";
        /// <summary>
        /// Header of a picture message; OnImageShared puts it on every picture message it sends.
        /// </summary>
        public const string Hash_SOC_IMG = "#Social Image#";
        /// <summary>
        /// Size in MB above which a picture is recompressed before upload.
        /// </summary>
        private const double UPLOAD_SIZE_LIMIT = 1.1;
        private IMediaPicker mediaPicker;
        private ImageViewModel currentSocialImage;
        private Xamarin.Forms.ImageSource currentImage;
        private string camMessage;
        private bool enableOverlapMode;
        private bool isTimerRunning;
        private ICommand takePicture;
        private ICommand makeDefaultViewCmd;
        private bool isZoomed;
        private bool showCameraBar;
        private ICommand switchCameraUWP;
        /// <summary>
        /// Title2 given to every message this user sends.
        /// </summary>
        public const string ME = "Me";
        public readonly int MAX_SAVE_ITEM;
        public static int IosKeyBoardHeight;
        public readonly int LocalSettingsBuildNum;
        public PushNotify PushNotifiManger;
        private NearBySuscriber NearByChecker;
        private static string signalRServer;
        public string previousPageTitle;
        private bool isCamPopup;
        private bool isChatPopup;
        private Xamarin.Forms.ImageSource connectIcon;
        private bool isConnected;
        private static MainViewModel _instance;
        private int locPerCounter;
        private string serverMessage;

        #endregion

        /// <summary>
        /// Exceptions from the regex call are caught, so a null or otherwise rejected message
        /// reports false rather than throwing.
        /// </summary>
        public static bool HasLinks(string msg)
        {
            try
            {
                return Regex.IsMatch(msg, isUrlPattern);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The carousel's view name that leaves a locked preview for the page that opened it.
        /// </summary>
        public const string DISCARD = "";

        /// <summary>
        /// URLs of the uploaded and downloaded pictures, with their files on this phone.
        /// </summary>
        public UrlPathMap DevicePathToUrlMap { get; } = new UrlPathMap();

        /// <summary>
        /// Status of each sent message, by id, as the hub reports it.
        /// </summary>
        Dictionary<MessageID, string> AppMessages { get; } = new Dictionary<MessageID, string>();

        /// <summary>
        /// Resolved from DependencyService on each read, so the platform implementation is what
        /// gets returned.
        /// </summary>
        public IGeolocator Locator { get { return DependencyService.Get<IGeolocator>(); } }

        /// <summary>
        /// Forwards to Dataloader, so this view model and the loader share one location store.
        /// </summary>
        MapPersist LocationManager { get { return Dataloader.LocationManager; } }

        void LogMessage(string message)
        {
            Debug.WriteLine(message);
        }

        /// <summary>
        /// Stores the chat under key, in the form PersistAll stores it.
        /// </summary>
        void UpdateLocalSetting(string key, IChat chat)
        {
            // The chat's own SerializeObject(false) result is serialized again as JSON, so the
            // stored value is a JSON string that matches the PersistAll form.
            DependencyService.Get<IPreference>().UpdateLocalSetting(key, JsonConvert.SerializeObject(chat.SerializeObject(false)));
        }

        #region Back key
        /// <summary>
        /// Starts true, so the very first back key is warned about.
        /// </summary>
        bool isDirty = true;

        /// <summary>
        /// True while a back key is to be warned about before the app is left.
        /// </summary>
        public bool IsDirty()
        {
            return isDirty;
        }

        /// <summary>
        /// After the warning the next back key leaves; 2 s later it is warned about again.
        /// </summary>
        public void ClearDirty()
        {
            isDirty = false;
            // Returning false from the timer callback makes it run once only. If another back key
            // comes within 2 s, IsDirty is false and the app leaves.
            Device.StartTimer(TimeSpan.FromSeconds(2), () => { isDirty = true; return false; });
        }
        #endregion

        #region SendBtn

        public const string SEND50 = "SocialCam.Images.Send50.png";
        public const string SEND51 = "SocialCam.Images.Send51.png";
        private int attachCount;

        /// <summary>
        /// Keeps AttachCount equal to the number of images currently marked for sending; each
        /// toggle moves it by exactly one.
        /// </summary>
        private void ImageViewModel_OnMultiSelected(Object sender, EventArgs e)
        {
            if ((sender as ImageViewModel).IsOnMultiSelect)
            {
                AttachCount = AttachCount + 1;
            }
            else {
                AttachCount = AttachCount - 1;
            }
        }
        public Xamarin.Forms.ImageSource SendBtnImg
        {
            // A new ImageSource is built from the App assembly's embedded resource on every read,
            // using whichever name setSendIcon stored last.
            get { return Xamarin.Forms.ImageSource.FromResource(sendBtnImg, typeof(App)); }
        }

        public int AttachCount
        {
            get { return this.attachCount; }

            set
            {
                this.attachCount = value;
                this.RaisePropertyChanged("AttachCount");
            }
        }

        private bool isGalleryVisible;
        /// <summary>
        /// The send icon changes only when the value actually changes, so setting the same value
        /// twice raises nothing.
        /// </summary>
        public bool IsGalleryVisible
        {
            get { return this.isGalleryVisible; }
            set
            {
                if (this.isGalleryVisible != value)
                {
                    this.isGalleryVisible = value;
                    RaisePropertyChanged("IsGalleryVisible");
                    this.setSendIcon(value);
                }
            }
        }

        private void setSendIcon(bool isVisible)
        {
            // SEND51 is shown while the gallery is open and SEND50 while it is closed. SendBtnImg
            // is raised so that bindings reload the image.
            sendBtnImg = isVisible ? SEND51 : SEND50;
            RaisePropertyChanged("SendBtnImg");
        }
        #endregion



        private string typedMessage = string.Empty;
        public event IChatChangedDelegate OnSelectedIChatChanged;
        
        
        public ObservableCollection<IChat> AllGroupsAndUsers
        {
            get;
            set;
        }
        public bool IsOnChatPage
        {
            get;
            set;
        }

        public bool IsSelectedEntity
        {
            get { return (SelectedEntity != null); }
        }

        /// <summary>
        /// Raw backing for SelectedEntity. Assigning it directly skips the deselect, opened and
        /// seen handling, and raises no property change.
        /// </summary>
        public IChat selectedEntity
        {
            get;
            set;
        }
        public IChat SelectedEntity
        {
            get { return selectedEntity; }
            set
            {
                if (selectedEntity != value)
                {
                    if (selectedEntity != null)
                        selectedEntity.IsSelected = false;
                    // Subscribers get the new chat first and the old one second, while the field
                    // still holds the old chat.
                    OnSelectedIChatChanged.Invoke(value, selectedEntity);

                    // Must run before the field is overwritten, because it needs the previous chat
                    // in order to mark it as not opened.
                    this.setOpened(selectedEntity, value);
                    selectedEntity = value;

                    RaisePropertyChanged("SelectedEntity");
                    RaisePropertyChanged("IsSelectedEntity");

                    if (selectedEntity != null)
                        selectedEntity.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Exactly one chat is opened at a time. The flag decides whether an incoming message is
        /// acknowledged as "Seen" or as "Delivered" in SendAck.
        /// </summary>
        private void setOpened(IChat oldEntity, IChat newEntity)
        {
            if (oldEntity != null)
                oldEntity.IsOpened = false;

            if (newEntity != null)
            {
                // The sender of each unseen message in a friend's chat is told it is seen now.
                if (newEntity is MyInfoViewModel)
                    foreach (var item in newEntity.Activities.Where(a => a.MessageType == MessageItemType.Received && !a.IsSeen))
                        SentSeenStatus(item.ID.ToString(), false, newEntity.Id, item.SenderID);
                newEntity.IsOpened = true;
            }
        }

        public ICommand SelectThisEntityCmd
        {
            get
            {
                // The parameter is a chat id. Empty ids and ids not found in AllGroupsAndUsers
                // leave the selection as it is.
                return new Command(obj =>
                {
                    string Id = obj.ToString();
                    if (string.IsNullOrWhiteSpace(Id))
                        return;

                    IChat chat = AllGroupsAndUsers.FirstOrDefault(g => g.Id == Id);
                    if (chat != null)
                    {
                        SelectedEntity = chat;
                    }
                });
            }
        }

        public ICommand CloseSelectedEntityCmd
        {
            get
            {
                return new Command(obj =>
                {
                    SelectedEntity = null;
                });
            }
        }

        public ICommand DeleteEntityCmd
        {
            get
            {
                // Two-step delete. With no parameter it only asks for confirmation through
                // ConfirmationBoxObj; any non-null parameter means the user has confirmed.
                return new Command(obj =>
                {
                    if (SelectedEntity != null && obj == null)
                    {
                        if (ConfirmationBoxObj != null)
                        {
                            var objDel = new DeleteIchat()
                            {
                                Title = SelectedEntity.Title
                            };
                            ConfirmationBoxObj.Invoke(objDel);
                        }
                    }
                    else if (SelectedEntity != null && obj != null)
                    {
                        //IF im IN THE GROUP THEN JUST EMPTY THE ENTITY, IF OUT OF THE GROUP THEN REMOVE COMPLETELY
                        if (SelectedEntity.Type == ItemType.Group)
                        {
                            // A group keeps its place in the list and only loses its messages.
                            this.SelectedEntity.Activities.Clear();
                            return;
                        }
                        else {
                            // A friend who is still among the location holders (nearby) is kept as
                            // well, and only emptied.
                            if (LocationHolderDic.Values.Any(s => s.Id == SelectedEntity.Id))
                            {
                                this.SelectedEntity.Activities.Clear();
                                return;
                            }
                        }


                        // Any other friend is removed from the list and storage, and the selection
                        // is cleared so that no view stays bound to the deleted chat.
                        ProcessIChatOperation(SelectedEntity, EntityOperation.REMOVE);
                        SelectedEntity = null;

                    }
                });
            }
        }

        /// <summary>
        /// DELETE removes the item on this device only. DELETEALL also asks the hub to delete it
        /// for the other side. Any other operation does nothing, and every exception inside is
        /// swallowed.
        /// </summary>
        public void DeleteSelectedActivity(IMessageItem selectedItem, MessageOperation Action, bool DelFilesAndRef = false)
        {
            if (selectedItem == null)
                return;
            try
            {
                IChat theEntity = selectedItem.BelongsTo;
                if (Action == MessageOperation.DELETE)
                {
                    theEntity.RemoveActivity(selectedItem);
                    if (DelFilesAndRef)
                    {
                        ImageViewModel ImgVM = IsExistsImageVM(selectedItem.DevicePath);
                        // Image files are removed only for entries whose device path contains
                        // "SOR_" in any letter case; other pictures keep their files.
                        if (ImgVM != null && ImgVM.DevicePath.ToUpper().Contains("SOR_"))
                            DeleteThisImage(ImgVM);
                    }

                    // BECAUSE THIS WAY THE VALUE GOES TO NULL BEFORE SENDING TO SOCIALCAM @ OnReceivedUnreachedMessage->AttachReceivedMessage->AddIChatActivity
                    selectedItem.BelongsTo = null;
                }
                else if (Action == MessageOperation.DELETEALL)
                {
                    // Mid names the message, Sid its sender, IsGrp and RId the chat, and Lnk
                    // carries DELETETHIS, the same marker OnReceivedMessageStatus treats as a
                    // delete request.
                    var json = new
                    {
                        Mid = selectedItem.ID,
                        Lnk = MessageOperation.DELETETHIS.ToString(),
                        Sid = selectedItem.SenderID,
                        IsGrp = (theEntity.Type == ItemType.Group),
                        RId = theEntity.Id
                    };
                    // The request goes out before the item is removed locally, so it still has the
                    // ids it needs.
                    Client.SendToServer("ChannelM", InvokMethod.DeleteMessage, null, JsonConvert.SerializeObject(json));
                    theEntity.RemoveActivity(selectedItem);

                    // BECAUSE THIS WAY THE VALUE GOES TO NULL BEFORE SENDING TO SOCIALCAM @ OnReceivedUnreachedMessage->AttachReceivedMessage->AddIChatActivity
                    selectedItem.BelongsTo = null;
                }
            }
            catch { }
        }

        public Boolean IsTypingTimerON
        {
            get;
            private set;
        }

        /// <summary>
        /// Nothing is sent while disconnected. SelectedEntity is read inside the worker task, so it
        /// reflects the selection at the time the task runs.
        /// </summary>
        public void SendTyping()
        {
            if (Client.IsConnected)
            {
                Task.Run(() =>
                {
                    var json = new
                    {
                        IsGrp = (SelectedEntity.Type == ItemType.Group),
                        RId = SelectedEntity.Id,
                        SId = MyInfo.FullPhone,
                        Name = MyInfo.FirstName
                    };
                    Client.SendToServer("IsTyping", JsonConvert.SerializeObject(json));
                });
            }
        }

        public ICommand IsFriendTypingCmd
        {
            get
            {
                return new Command(obj => SendTyping());
            }
        }

        /// <summary>
        /// The JSON is read on the main thread because it updates the bound IsTyping. Notices from
        /// senders who have no chat in AllGroupsAndUsers are ignored.
        /// </summary>
        private void OnReceivedIstyping(string json)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var j = JsonConvert.DeserializeObject<JObject>(json);
                if (j.Property("SId") != null)
                {
                    string SenderID = j.Property("SId").Value.ToString();
                    if (AllGroupsAndUsers.FirstOrDefault(s => s.Id == SenderID) != null)
                    {
                        string itemID = j.Property("Name").Value.ToString();
                        if (!string.IsNullOrWhiteSpace(itemID))
                        {
                            // The Contains test is a substring match on the accumulated names, so
                            // a name already shown is not appended a second time.
                            if (!isTyping.Contains(itemID))
                                IsTyping = itemID;

                            // A single 2.5 s timer runs from the first notice. Later notices do
                            // not extend it, and when it fires it clears every name at once.
                            if (!IsTypingTimerON)
                            {
                                IsTypingTimerON = true;
                                Device.StartTimer(TimeSpan.FromSeconds(2.5), () =>
                                {
                                    IsTyping = string.Empty;
                                    IsTypingTimerON = false;
                                    return false;
                                });
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The setter accumulates names, each followed by a space, and the getter wraps the whole
        /// list in the "is typing..." text. For example, notices for Ann and then Bob give both
        /// names before "is typing...". A blank value clears the list.
        /// </summary>
        public string IsTyping
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(isTyping))
                    return string.Format("{0} is typing...", isTyping);
                return string.Empty;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    isTyping = string.Empty;
                }
                else
                {
                    isTyping += string.Format("{0} ", value);
                }
                this.RaisePropertyChanged("IsTyping");
            }
        }
        public string TypedMessage
        {
            get { return typedMessage; }
            set
            {
                typedMessage = value;
                this.RaisePropertyChanged("TypedMessage");
            }
        }

        public ICommand GetLocationCmd
        {
            get;
            set;
        }

        /// <summary>
        /// When called from the chat view, the id of the currently selected chat is used. The map
        /// is shown only if that id belongs to a location holder that has a pin.
        /// </summary>
        public ICommand IchatToMapCmd
        {
            get
            {
                return new Command(obj =>
                {
                    //IF TAPPED ON VIEW PIN ON MAP THEN, SELECETEDENTITY IS EMPTY, GET IT FROM THE PARAMETER
                    string Id = (obj == null) ? this.SelectedEntity.Id : obj.ToString();
                    var iChatUser = LocationHolders.FirstOrDefault(g => g.Id == Id);
                    if (iChatUser != null)
                    {
                        if(iChatUser.MyPin != null)
                        {
                            MapEntitySelected?.Invoke(null, new TappedEventArgs(iChatUser.MyPin));
                            OnViewChangeRequest("MapPage");
                        }
                    }
                });
            }
        }

        // HANDLE SEND CLICKED
        public ICommand SendMessageCmd
        {
            get
            {
                return new Command(obj =>
                {
                    // This runs on the main thread, where the input box, the gallery flag and the
                    // chat's list are bound; the sends themselves go out on worker threads.
                    // TypedMessage is cleared before sending so the input box empties straight away.
                    string currentMessage = this.TypedMessage.Trim();
                    this.TypedMessage = string.Empty;
                    if (IsGalleryVisible)
                        this.SendImageMessage(currentMessage);
                    else
                        this.SendPlainMessage(currentMessage);
                });
            }
        }

        /// <summary>
        /// Runs on a worker task. If the upload yields no URL, a toast appears and nothing is sent
        /// or added.
        /// </summary>
        private void OnImageShared(ImageViewModel capturedImage, IChat tempSelectedEntity, int delayInMilisec = 100)
        {
            
            Task.Run(async () =>
            {
                // A picture not uploaded yet is uploaded first (recompressed over 1.1 MB); the
                // message carries its URL, which the receiver downloads.
                if (string.IsNullOrWhiteSpace(capturedImage.URL))
                    await ResizeAndUpload(capturedImage);
                // The uploaded picture's URL is sent as the message link; the receiver downloads
                // the picture from it.
                string thumbUrl = capturedImage.URL;
                if (string.IsNullOrWhiteSpace(thumbUrl))
                {
                    Device.BeginInvokeOnMainThread(() => DisplayInAppToastMessage("Sorry, problem sharing the image.", InfoType.info, 5));
                    return;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Message is a single space and the link carries the picture, so text-only
                    // checks elsewhere see a non-empty message.
                    var newMsgVM = new SentMsgViewModel
                    {
                        SenderID = MyInfo.FullPhone,
                        Title2 = ME,
                        Header = Hash_SOC_IMG,
                        Message = " ",
                        Link = thumbUrl,
                        BelongsTo = tempSelectedEntity
                    };                    

                    // WAIT FOR SOME TIME IF IMAGE TO SEND AS MESSAGEGALLERY, OTHERWISE THE THUMBNAIL GOES BLANK
                    Task.Delay(delayInMilisec).ContinueWith(_ => 
                    {
                        // The send happens delayMilisec after this point, on a continuation
                        // thread. The message itself is already shown in the chat, added by the
                        // code below.
                        Client.SendToServer("ChannelM", InvokMethod.SendMessage,
                        null, JsonConvert.SerializeObject(
                            new
                            {
                                Mid = newMsgVM.ID,
                                Sid = newMsgVM.SenderID,
                                Tt2 = MyInfo.FirstName,
                                Hed = newMsgVM.Header,
                                Msg = newMsgVM.Message,
                                Lnk = newMsgVM.Link,
                                Con = newMsgVM.CreatedDate.ToUniversalTime(),
                                IsGrp = (tempSelectedEntity.Type == ItemType.Group),
                                RId = tempSelectedEntity.Id
                            }), HandleOnErrorSending);
                        newMsgVM.OwnerImageSource = (string.IsNullOrWhiteSpace(MyInfo.ProfilePicStr)) ? null : MyInfo.ProfilePicStr;
                    });
                    // The activity is added to the chat before the delayed send completes: to the listed chat
                    // with the receiver (a nearby friend is another object), one made as for a received message
                    // where there is none yet.
                    var listed = AllGroupsAndUsers.FirstOrDefault(a => a.Id == tempSelectedEntity.Id);
                    if (listed != null)
                        Add_NewActivity_On_Entity(listed, newMsgVM);
                    else
                        ProcessSelectedContact(ContactSearchVM.SeachContact(tempSelectedEntity.Id.Replace("-", "")).FirstOrDefault()?.SocialContact
                            ?? (tempSelectedEntity as MyInfoViewModel).MyInfo.MyContact, newMsgVM);
                    // Records this chat as a receiver of the picture. OnReceivedMessageStatus
                    // later marks that row acknowledged when the receipt arrives.
                    capturedImage.AddReceiver(tempSelectedEntity.Id, tempSelectedEntity.Title, tempSelectedEntity is GroupViewModel);

                });
            });//task                 
        }


        /// <summary>
        /// Any typed text goes out first as its own plain message. Then each selected picture is
        /// sent with a 20 ms delay and unmarked, and the gallery is closed.
        /// </summary>
        private void SendImageMessage(string msg)
        {
            if (!string.IsNullOrWhiteSpace(msg))
                SendPlainMessage(msg);

            // A lazy query over SocialImages. It is evaluated once by Count() and again by the
            // foreach.
            var selimages = SocialImages.Where(s => s.IsOnMultiSelect);
            if (selimages.Count() > 0)
            {
                // The chat is captured once so that every picture goes to the same chat, even if
                // the selection changes while the sends are running.
                IChat thSelectedEntity = SelectedEntity;
                foreach (var item in selimages)
                {
                    OnImageShared(item, thSelectedEntity, 20);
                    item.IsOnMultiSelect = false;
                }
            }
            IsGalleryVisible = false;
        }

        //PLAIN TEXT
        private void SendPlainMessage(string msg)
        {
            // Blank or empty input sends nothing.
            if (string.IsNullOrWhiteSpace(msg))
                return;
            msg = msg.Trim();
            // BelongsTo is fixed here, so the worker task below sends to this chat even if
            // SelectedEntity changes in the meantime.
            var newMsgVM = new SentMsgViewModel
            {
                SenderID = MyInfo.FullPhone,
                Title2 = ME,
                Header = "#New Message#",
                Message = msg,
                BelongsTo = SelectedEntity
            };
            //States paltformally that message is going to be sent asynchronous way
            Task.Run(() =>
            {
                // Same packet layout as OnImageShared. Con is sent in UTC, and the receiver turns
                // it back to local time in ProcessRecevicedMsgPacket.
                Client.SendToServer("ChannelM", InvokMethod.SendMessage,
                    null, JsonConvert.SerializeObject(
                        new
                        {
                            Mid = newMsgVM.ID,
                            Sid = newMsgVM.SenderID,
                            Tt2 = MyInfo.FirstName,
                            Hed = newMsgVM.Header,
                            Msg = newMsgVM.Message,
                            Lnk = newMsgVM.Link,
                            Con = newMsgVM.CreatedDate.ToUniversalTime(),
                            IsGrp = (newMsgVM.BelongsTo.Type == ItemType.Group),
                            RId = newMsgVM.BelongsTo.Id
                        }), HandleOnErrorSending);
                newMsgVM.OwnerImageSource = (string.IsNullOrWhiteSpace(MyInfo.ProfilePicStr)) ? null : MyInfo.ProfilePicStr;
            });
            // Added on the calling thread while the send is still in flight, so the message
            // appears at once.
            Add_NewActivity_On_Entity(newMsgVM.BelongsTo, newMsgVM);            
        }

        /// <summary>
        /// Callback for failed sends. Error codes 999 and 1 show an alert whose "Try Again" button
        /// opens the settings page. Any other code triggers a reconnect after 500 ms. Parse errors
        /// are swallowed.
        /// </summary>
        public void HandleOnErrorSending(string json)
        {
            Task.Run(async () =>
            {
                Debug.WriteLine(string.Format("HandleOnErrorSending {0}", json));
                try
                {
                    var ackmsg = JsonConvert.DeserializeObject<AckMsgBlock>(json);
                    if (ackmsg.ErrorCode == 999 || ackmsg.ErrorCode == 1)
                    {
                        //SHOW TOAST-----
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            bool ret = await Application.Current.MainPage.DisplayAlert("WARNING!!", string.Format("{0}", ackmsg.ErrorMessage), "Try Again", "Cancel");                            
                            if (ret)
                            {
                                OnViewChangeRequest(ApplicationViews.SettingPage);
                            }
                        });
                        return;
                    }
                    await Task.Delay(500);
                    Client.Reconnect_ExponentialDelay();
                }
                catch
                {

                }
            });//Task.Run
        }

        /// <summary>
        /// Refuses with a toast when disconnected. Otherwise the position is sent as an ordinary
        /// text message to the selected chat.
        /// </summary>
        public void SendLocation(GpsLocation loc)
        {
            if (!Client.IsConnected)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.DisplayInAppToastMessage("Connection Problem, can not send [Location]...", InfoType.connection, 5);
                });
                return;     
            }
            // Each coordinate is formatted as degrees°minutes'seconds", and both are placed after
            // the map URL, separated by a comma.
            int d, m;
            double s;
            loc.ConvertDegreeToDegMinSec("Latitude", out d, out m, out s);
            // For example, degrees 12, minutes 30 and seconds 15.5 give 12°30'15.5" (seconds are
            // printed with their default formatting).
            string latitude = string.Format("{0}°{1}'{2}\"", d, m, s);
            loc.ConvertDegreeToDegMinSec("Longitude", out d, out m, out s);
            string longitude = string.Format("{0}°{1}'{2}\"", d, m, s);
            var url = "https://www.google.com/maps/place/";
            this.SendPlainMessage(string.Format("{0}{1},{2}{3}I am here.", url, latitude, longitude, Environment.NewLine));
        }


        /// <summary>
        /// Adds a message to a chat and, if it is not already on top, moves the chat up when
        /// ShuffleList is set. For received picture messages it also links or downloads the
        /// picture.
        /// </summary>
        private void Add_NewActivity_On_Entity(IChat thisChat, IMessageItem newMsgVM, bool ShuffleList = true)
        {
            // Sends and hub callbacks run on different threads, so appends to a chat's activities
            // are serialized through _addLock.
            lock (_addLock)
            {
                thisChat.AddNewActivity(newMsgVM);
            }
            if (newMsgVM is ReceivedMsgViewModel && !string.IsNullOrWhiteSpace(newMsgVM.Link))
            {
                //EXISTING IMAGE IS LINKED FIRST THEN HIT THE SERVER
                Task.Run(() =>
                {
                    bool IsServerRequestReq = true;
                    // If the link is already known from an earlier upload or download, the
                    // matching gallery picture is reused and no download is made.
                    if (DevicePathToUrlMap.Contains(newMsgVM.Link, true))
                    {
                        ImageViewModel imgMatched = SocialImages.FirstOrDefault(si => si.URL == newMsgVM.Link);
                        if (imgMatched != null)
                        {
                            newMsgVM.UpdateImage(imgMatched);
                            IsServerRequestReq = false;
                        }
                    }
                    //THEN 
                    if (IsServerRequestReq)
                    {
                        // BelongsTo is set again before the download, so the saver can attach the
                        // file to the right chat.
                        newMsgVM.BelongsTo = thisChat;
                        DependencyService.Get<ISelectSavePicture>().SavePictureToDisk(newMsgVM.Link, newMsgVM);
                    }
                });
            }
            if (ShuffleList)
            {
                if (!thisChat.IsOnTop)
                    this.ShuffleList(thisChat);
            }
        }

        /// <summary>
        /// Records, in AppMessages, the status the hub reports for a sent message. Codes 999 and 1
        /// instead offer a reconnect, which happens 2 s after the user taps "Send".
        /// </summary>
        private void OnUnreachedMessageStatus(string json)
        {           
            Task.Run(async () =>
            {
                Debug.WriteLine(string.Format("Hand\tOnUnreachedMessageStatus\t{0}", json));
                var rsp = JsonConvert.DeserializeObject<AckMsgBlock>(json);                
                if (rsp.ErrorCode == 999 || rsp.ErrorCode == 1)
                {
                    //SHOW TOAST-----
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        bool ret = await Application.Current.MainPage.DisplayAlert("WARNING!!", string.Format("Connection problem: {0}, please report to the administrator", rsp.ExtraInfo.Trim()), "Send", "Cancel");                        
                        if (ret)
                        {
                            await Task.Delay(2000);
                            Client.Reconnect_ExponentialDelay();
                        }
                    });
                    return;                    
                }
                // The reported id may arrive before its entry exists. The dictionary is checked
                // once, then re-checked after each 500 ms wait.
                MessageID key = new MessageID {ID = rsp.ExtraInfo};
                // Trace: checks happen at attempt 1 through 9. After the ninth miss attempt
                // reaches 10, so the task fails with an exception about 4.5 s after the first
                // check.
                int attempt = 1;
                while (true)
                {
                    if (AppMessages.ContainsKey(key))
                    {
                        AppMessages[key] = rsp.Message;
                        break;
                    }
                    attempt++;
                    await Task.Delay(500);
                    if (attempt == 10)
                        throw new Exception("Database error.");
                }
            });
        }

        /// <summary>
        /// Status list read by position: 0 is the message id, 1 is the status or DELETETHIS, 2 is
        /// the id of the chat it concerns.
        /// </summary>
        private void OnReceivedMessageStatus(string json)
        {
            var lst = JsonConvert.DeserializeObject<List<string>>(json);
            var receiver = AllGroupsAndUsers.FirstOrDefault(s => s.Id == lst[2]);
            if (receiver != null)
            {
                // A DELETETHIS status deletes the message here together with its "SOR_" image
                // files, through the same path as a local delete.
                if (lst[1] == MessageOperation.DELETETHIS.ToString())
                {
                    var itemToDel = receiver.Activities.FirstOrDefault(a => a.ID.ToString() == lst[0]);
                    if (itemToDel != null)
                    {
                        DeleteSelectedActivity(itemToDel, MessageOperation.DELETE, true);
                    }
                }
                else if (receiver is MyInfoViewModel)
                {
                    (receiver as MyInfoViewModel).UpdateMessageStatus(lst[0], lst[1]);
                    // The receipt of a picture's message acknowledges the receiver under that picture.
                    var link = receiver.GetThisActivity(lst[0])?.Link;
                    if (!string.IsNullOrWhiteSpace(link))
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            foreach (var row in SocialImages.Where(i => i.URL == link).SelectMany(i => i.Receivers).Where(r => r.ID == receiver.Id))
                                row.IsAcknowledge = true;
                        });
                }
            }
            // The hub is told the status was handled, whether or not a matching chat was found.
            Client.SendToServer("ChannelAckDel", lst[0]);
        }

        
        /// <summary>
        /// Runs on the main thread, because it changes bound chat and group lists.
        /// </summary>
        private void OnReceivedGroupUpdate(string json)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var up = new EntityUpdate(this.AllGroupsAndUsers);
                if (EntityUpdate.Parse(json, ref up))
                {
                    // A group that is still held as a location holder is kept but emptied.
                    // Otherwise the update falls through to UpdateTheEntity below.
                    if (up.Response == ResponseType.NOT_A_MEMBER_ANYMORE)
                    {
                        if (LocationHolderDic.Values.Any(s => s.Id == up.Gid))
                        {
                            LocationHolderDic[up.Gid].Activities.Clear();
                            return;
                        }
                    }
                    // If the selected group reports that this user sent the command, the notice is
                    // an echo of this user's own change and is ignored.
                    if (up.Response == ResponseType.MyAddedToGroup)
                    {
                        if ((SelectedEntity is GroupViewModel) &&
                        (SelectedEntity as GroupViewModel).DoISentThis(up.CmdTyp, up.SenderPhone))
                            return;

                        GroupViewModel theGroup = new GroupViewModel(up);
                        SocialGroups.Add(theGroup);

                        // The handler is detached because the group was already added to
                        // SocialGroups just above; with it attached, the insert would add the
                        // group a second time.
                        AllGroupsAndUsers.CollectionChanged -= AllGroupsAndUsers_CollectionChanged;
                        this.DisplayInAppToastMessage("You have been added to " + theGroup.Title, InfoType.info, 7);
                        AllGroupsAndUsers.Insert(0, theGroup);
                        AllGroupsAndUsers.CollectionChanged += AllGroupsAndUsers_CollectionChanged;
                        // Stored under a "G:" prefix followed by the group id.
                        this.UpdateLocalSetting("G:" + up.Gid, theGroup);
                    }
                    else
                    {
                        // With no chat selected, an UpdateSender reply is handled as Accepted.
                        if (up.Response == ResponseType.UpdateSender && SelectedEntity == null)
                        {
                            up.Response = ResponseType.Accepted;
                        }
                        EntityUpdate.UpdateTheEntity(ref up, SelectedEntity);
                    }

                }//if(EntityUpdate.Parse(json, ref up))
            });
        }

        /// <summary>
        /// Undelivered messages are processed off the main thread.
        /// </summary>
        private void OnUnreachedMessage(string json)
        {
            Task.Run(() =>
            {
                Debug.WriteLine(string.Format("HandleOnUnreachedMessage\t{0}", json));
                this.ProcessUnreachedMessages(json);
            });
        }

        /// <summary>
        /// Messages that are echoes of this user's own group posts come back as null and are
        /// dropped.
        /// </summary>
        private void OnReceivedMyMessage(string json, bool NotifyMe = true)
        {
            ReceivedMsgViewModel rMsgVM = this.ProcessRecevicedMsgPacket(json, NotifyMe);
            if (rMsgVM != null)
            {
                this.AttachReceivedMessage(rMsgVM);
            }
        }

        /// <summary>
        /// Builds the received message from the packet fields (Mid, Sid, Tt2, Hed, Msg, Lnk, Con,
        /// IsGrp, RId) and finds its chat. It sends the acknowledgement before the message is
        /// attached.
        /// </summary>
        private ReceivedMsgViewModel ProcessRecevicedMsgPacket(string json, bool NotifyMe = true)
        {
            var j = JsonConvert.DeserializeObject<JObject>(json);
            ReceivedMsgViewModel rMsgVM = new ReceivedMsgViewModel()
            {
                ID = Guid.Parse(j.Property("Mid").Value.ToString()),
                SenderID = j.Property("Sid").Value.ToString(),
                Title2 = j.Property("Tt2").Value.ToString(),
                Header = j.Property("Hed").Value.ToString(),
                Message = j.Property("Msg").Value.ToString(),
                Link = j.Property("Lnk").Value.ToString(),                
            };
            // The UTC send time is converted to this device's local time.
            rMsgVM.ReceivedOn = Convert.ToDateTime(j.Property("Con").Value.ToString()).ToLocalTime();
            bool isGrp = bool.Parse(j.Property("IsGrp").Value.ToString());
            IChat thisChat = null;
            string queryID = rMsgVM.SenderID;
            if (isGrp)
            {
                //CHECK IF ITS THE SENDER: SIGNALR SENDS IT BECAUSE OF THE SENDER IS SAME AS THE GROUPS RECEIVER
                if (rMsgVM.SenderID == MyInfo.FullPhone)
                    return null;

                // Group messages are filed under the group id (RId); private ones are filed under
                // the sender's id.
                queryID = j.Property("RId").Value.ToString();
            }
            thisChat = AllGroupsAndUsers.FirstOrDefault(s => s.Id == queryID);

            if (thisChat != null)
            {
                rMsgVM.BelongsTo = thisChat;

                // In a private chat the sender's name is replaced by the name this user saved for
                // that chat.
                if (!isGrp)
                {
                    rMsgVM.Title2 = thisChat.Title;
                }
            }


            // Group receipts name the group id. Private receipts name this user's own phone, which
            // is the id under which the sender lists this chat.
            string toquery = (isGrp) ? queryID : MyInfo.FullPhone;
            SendAck(thisChat, rMsgVM, NotifyMe, toquery);

            return rMsgVM;
        }


        /// <summary>
        /// Messages with no matching chat go to ProcessNotFound, which creates a chat for the
        /// sender.
        /// </summary>
        private void AttachReceivedMessage(ReceivedMsgViewModel rMsgVM)
        {

            IChat thisChat = rMsgVM.BelongsTo;

            if (thisChat != null)
            {
                Add_NewActivity_On_Entity(thisChat, rMsgVM);
                rMsgVM.OwnerImageSource = (string.IsNullOrWhiteSpace(thisChat.ProfilePicStr)) ? null : thisChat.ProfilePicStr;
                return;
            }

            ProcessNotFound(rMsgVM);

        }

        /// <summary>
        /// Chooses "Seen" when the chat is open and "Delivered" otherwise, then notifies the user
        /// and sends the receipt. Receipts are sent for private chats only, and the message is
        /// marked acknowledged in every case.
        /// </summary>
        private void SendAck(IChat thisChat, ReceivedMsgViewModel rMsgVM, bool NotifyMe, string toquery)
        {
            Task.Run(() =>
            {
                string statusMsg = "";
                string infoMsg = "";
                InfoType infotype = InfoType.message;
                // The open-chat notice includes the message text; the other notices name only the
                // sender.
                if (thisChat != null && thisChat.IsOpened)
                {
                    statusMsg = "Seen";
                    infoMsg = string.Format("{0} said {1}", rMsgVM.Title2, rMsgVM.Message);
                }
                else
                {
                    statusMsg = "Delivered";
                    if (string.IsNullOrWhiteSpace(rMsgVM.Link))
                        infoMsg = string.Format("Message from {0}", rMsgVM.Title2);
                    else {
                        infotype = InfoType.image;
                        infoMsg = string.Format("Image from {0}", rMsgVM.Title2);
                    }
                }
                

                if (NotifyMe)
                {
                    if (thisChat is GroupViewModel)
                    {
                        infoMsg = string.Format("{0} in {1}", infoMsg, thisChat.Title);
                    }
                    // While the app is hidden, a system notification is raised.
                    if (!AppInfo.IsAppVisible && NotifyCommand != null)
                    {
                        //THROTTLING TO 5 PER MIN MAX. OTHERWISE IT GETS BLOCKED BY SERVER
                        if (DateTime.Now.Subtract(LastNotify).TotalMinutes > 0.29)
                        {
                            // The check above needs more than 0.29 minutes (17.4 s) since the last
                            // notification. Messages arriving inside that gap get neither a
                            // notification nor a sound.
                            LastNotify = DateTime.Now;
                            NotifyCommand.Execute(new NMessage() { Title = "SocialCam", Message = infoMsg });
                            DependencyService.Get<IDeviceInfo>().PlaySound(string.Empty);
                        }
                    }                
                    else if (!IsOnChatPage || statusMsg == "Delivered")
                    {
                        DependencyService.Get<IDeviceInfo>().PlaySound(string.Empty);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.DisplayInAppToastMessage(infoMsg, infotype);
                        });
                    }

                }
                // Groups get no per-message receipt from here.
                if (thisChat is MyInfoViewModel)
                {
                    this.SentMessageStatus(rMsgVM.ID.ToString(), statusMsg, toquery, rMsgVM.SenderID);
                }
                rMsgVM.IsAcked = true;
            });
        }

        /// <summary>
        /// The list positions are fixed, and the receiving side reads them by index.
        /// </summary>
        private void SentMessageStatus(string messageId, string statusMsg, string toquery, string senderId )
        {
            List<string> alist = new List<string>();
            alist.Add(messageId);               //MESSGEID
            alist.Add(statusMsg);               //STAUS MESSAGE
            alist.Add(toquery);                 //SENDER IN GROUP OR QUERY ID FOR IN PRIVATE MESSAGE
            alist.Add(senderId);                //ORIGINAL SENDER IN GROUP FOR SIMPLE WAY
            Client.SendToServer("ChannelA", JsonConvert.SerializeObject(alist));
        }

        /// <summary>
        /// Used for chats that are opened later; setOpened passes isGrp false, so the chat id sent
        /// is this user's own phone.
        /// </summary>
        internal void SentSeenStatus(string messageId, bool isGrp, string queryID, string senderId)
        {
            SentMessageStatus(messageId, "Seen", (isGrp) ? queryID: MyInfo.FullPhone, senderId);
        }


        /// <summary>
        /// Looks the sender up among contacts by their id with dashes removed. If none is found, a
        /// contact is built from the id itself and then handed to ProcessSelectedContact together
        /// with the message.
        /// </summary>
        private void ProcessNotFound(ReceivedMsgViewModel rMsgVM)
        {
            Task.Run(() =>
            {
                SocialContact scToAdd = null;
                SocViewModel svm = ContactSearchVM.SeachContact(rMsgVM.SenderID.Replace("-", "")).FirstOrDefault();
                if (svm == null)
                {
                    // The sender id is country code, then phone, separated by a dash. For example,
                    // "1-5550100" gives CountryCode "+1" and Phone "5550100".
                    string[] toks = rMsgVM.SenderID.Split(new char[] { '-' });
                    scToAdd = new SocialContact()
                    {
                        CountryCode = "+" + toks[0],
                        Phone = toks[1],
                        FirstName = rMsgVM.Title2
                    };
                }
                else
                {
                    scToAdd = svm.SocialContact;
                }
                ProcessSelectedContact(scToAdd, rMsgVM: rMsgVM);
            });
        }

        /// <summary>
        /// Adds a chat to, or removes it from, AllGroupsAndUsers, SocDic and storage. Exceptions,
        /// including the one for a duplicate add, are swallowed. SocDic is still saved afterwards
        /// unless chat loading failed.
        /// </summary>
        internal void ProcessIChatOperation(IChat obj, EntityOperation whtToDo, bool IsNearBy=false)
        {
            try
            {

                // Nearby chats are changed with the handler detached, so SocialGroups and
                // NearByUsers are left as they are.
                if (IsNearBy)
                {
                    AllGroupsAndUsers.CollectionChanged -= AllGroupsAndUsers_CollectionChanged;
                }
                if (whtToDo == EntityOperation.ADD)
                {
                    // A duplicate id is rejected before anything changes.
                    if (AllGroupsAndUsers.Any(a => a.Id == obj.Id))
                    {
                        throw new Exception("AddRemove_All Exception on ADD");
                    }

                    this.AllGroupsAndUsers.Insert(0, obj);

                    // The chat gets PersistAll as its save delegate and is saved once right away.
                    // A removed chat has its delegate cleared.
                    obj.PersistDelegate = PersistAll;
                    PersistAll(obj);
                    SocDic.Add(obj.Id, obj.Type);
                }
                else if (whtToDo == EntityOperation.REMOVE)
                {
                    this.AllGroupsAndUsers.Remove(obj);

                    obj.PersistDelegate = null;
                    SocDic.Remove(obj.Id);

                    // Both the chat's key and its activity key are deleted from storage.
                    DependencyService.Get<IPreference>().RemoveLocalSettingKey(obj.Id);
                    DependencyService.Get<IPreference>().RemoveLocalSettingKey(obj.ActId);
                }
            }
            catch 
            { }
            finally
            {
                if (IsNearBy)
                {
                    AllGroupsAndUsers.CollectionChanged += AllGroupsAndUsers_CollectionChanged;
                }

                // Skipped after a failed load, so the partial SocDic does not overwrite the saved
                // one.
                if (!ChatLoadFailed)
                    DependencyService.Get<IPreference>().UpdateLocalSetting("SocDic", JsonConvert.SerializeObject(SocDic));
            }
        }

        /// <summary>
        /// Mirrors adds and removals in AllGroupsAndUsers into SocialGroups (for groups) or
        /// NearByUsers (for everything else). Only the first item of each change is handled.
        /// </summary>
        private void AllGroupsAndUsers_CollectionChanged(System.Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                IChat Ichat = e.NewItems[0] as IChat;                
                if (Ichat.Type == ItemType.Group)
                {
                    // Appended, as the group tiles are laid out: a tile's Index is its place in SocialGroups.
                    this.SocialGroups.Add(Ichat as GroupViewModel);
                }
                else
                {
                    // Nearby users go to the front of their list.
                    this.NearByUsers.Insert(0, Ichat as MyInfoViewModel);
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                IChat Ichat = e.OldItems[0] as IChat;
                // A removed chat can no longer save itself.
                Ichat.PersistDelegate = null;
                if (Ichat.Type == ItemType.Group)
                {
                    this.SocialGroups.Remove(Ichat as GroupViewModel);
                }
                else
                {
                    this.NearByUsers.Remove(Ichat as MyInfoViewModel);
                }
            }
        }


        public bool ChatLoadFailed
        {
            get { return chatLoadFailed; }
            set
            {
                if (chatLoadFailed != value)
                {
                    chatLoadFailed = value;
                    RaisePropertyChanged("ChatLoadFailed");
                }
            }
        }

        /// <summary>
        /// Reloads only when Dataloader.SocDic is empty, starting InitializeData with 500.
        /// </summary>
        public ICommand RefreshChatCmd
        {
            get
            {
                return new Command(obj =>
                {
                    if (Dataloader.SocDic.Count == 0)
                    {
                        DisplayInAppToastMessage(".....Reloading....", InfoType.info, 7);
                        this.InitializeData(500);
                    }
                });
            }
        }


        bool isContactPopup;
        /// <summary>
        /// Opening the popup starts the contact search. Its callback closes the popup and, on
        /// success, passes the chosen contact to FigureOutSC. Closing the popup closes the search.
        /// </summary>
        public bool IsContactSearchPopup
        {
            get { return isContactPopup; }
            private set
            {
                if (isContactPopup != value)
                {
                    isContactPopup = value;
                    RaisePropertyChanged("IsContactSearchPopup");
                    if (value)
                    {
                        ContactSearchVM.OpenSeachControl(false, (isGood) =>
                        {
                            IsContactSearchPopup = false;
                            if (isGood)
                            {
                                FigureOutSC(ContactSearchVM.LastSelected.SocialContact);
                            }
                        });
                    }
                    else
                        ContactSearchVM.CloseSeachControl();
                }

            }
        }

        public ICommand ContactSearchTriggerCmd
        {
            get
            {
                return new Command(obj =>
                {
                    IsContactSearchPopup = !IsContactSearchPopup;
                });
            }
        }

        /// <summary>
        /// A null parameter means the typed search word is used as a number. Any other parameter is
        /// taken as the chosen SocialContact.
        /// </summary>
        public ICommand GoCommand
        {
            get
            {
                return new Command(obj =>
                {
                    if (obj == null)
                    {
                        // The word is read as country code, dash, phone. The phone part must be
                        // longer than 7 characters, or nothing happens.
                        string[] toks = ContactSearchVM.SearchWord.Split(new char[] { '-' });
                        if (toks.Length > 1 && toks[1].Length > 7)
                        {
                            Random rand = new Random();
                            // Next's upper bound is exclusive, so the generated name has 3 to 9
                            // random characters after "SOC_".
                            int nextRand = rand.Next(3, 10);
                            string fname = "SOC_" + new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", nextRand)
                             .Select(s => s[rand.Next(s.Length)]).ToArray());

                            string cc = toks[0].Trim();
                            // "+" is added to the country code unless it already contains one.
                            cc = (cc.Contains("+")) ? cc : string.Format("+{0}", cc);
                            SocialContact scToAdd = new SocialContact()
                            {
                                CountryCode = cc,
                                Phone = toks[1].Trim(),
                                FirstName = fname
                            };

                            FigureOutSC(scToAdd);
                            // Toggles the search popup, which closes it when it is open.
                            ContactSearchTriggerCmd.Execute(null);

                        }
                    }
                    else
                    {
                        FigureOutSC(obj as SocialContact);
                    }

                });
            }
        }
    }
}
