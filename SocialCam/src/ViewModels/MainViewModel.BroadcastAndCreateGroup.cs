/*
 * Handles the map page's location broadcasting, group creation, message sending, turning groups
 * off and a list of instructions named by the server, all in this view model. The two command
 * properties route taps to InvokeBroadcastFunc and CreateGroupFunc. Starting a broadcast sends a
 * LocBroadcast to the server. Once the server accepts it, the view model subscribes to
 * "BackgroundTaskCompleted", so each background GPS result runs BroadcastFunc. MyBroadcastObj, set
 * by #StartBroadcast#, is read by the stop and notify branches and by BroadcastFunc, while
 * allowTap blocks repeated broadcast taps during a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using SocialCam.Models;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {

        #region Workers
        /// <summary>
        /// Walks the method names in list order, 50 ms apart after an initial 50 ms wait.
        /// "AREyouOFF" returns at once, so any names after it in the list are never handled. Names
        /// not matched by a case are shown as a toast after a further 500 ms.
        /// </summary>
        private async Task DoConnectServerAsync(List<string> Methods)
        {
            await Task.Delay(50);
            foreach (var Method in Methods)
            {
                switch (Method)
                {
                    case "GetPushRegIds":
                        _Caller.PushNotifiManger.NeedToPushUpdate = true;
                        await _Caller.PushNotifiManger.PushUpdateRegId();
                        break;
                    case "UserInfo":
                        await Client.SendToServer<TransactionArgs>("UpdateThisInfo", InvokMethod.UserInfo, MyInfo.MyContact.FullName);
                        break;
                    case "AREyouOFF":
                        await Client.SendToServer<TransactionArgs>("UpdateThisInfo", InvokMethod.AREyouOFF, "NO");
                        return;
                    case "Errors":
                        // The toast is queued onto the UI thread because this code may resume off
                        // it after an await.
                        Device.BeginInvokeOnMainThread(() => _Caller.DisplayInAppToastMessage(Method, InfoType.imp, 5));
                        break;
                    default:
                        await Task.Delay(500);
                        Device.BeginInvokeOnMainThread(() => _Caller.DisplayInAppToastMessage(Method, InfoType.imp, 5));
                        break;

                }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The view model the workers report to: this one.
        /// </summary>
        private MainViewModel _Caller { get { return this; } }
        #endregion

        /// <summary>
        /// "#StartBroadcast#", "#StopBroadcasting#" or "#NotifyBroadcast#" (MapPage).
        /// </summary>
        public ICommand BroadcastingCmd
        {
            get
            {
                // A new Command is built on each get. Its canExecute reads allowTap, which
                // InvokeBroadcastFunc clears while a broadcast request is in flight.
                return new Command(InvokeBroadcastFunc, (a) => { return allowTap; });
            }
        }

        /// <summary>
        /// "saveCmd" creates the group of the form; any other parameter opens or closes the form.
        /// </summary>
        public ICommand CreateGroupCmd
        {
            get
            {
                return new Command(CreateGroupFunc);
            }
        }

        /// <summary>
        /// Does nothing without a selected entity. When disconnected it starts a reconnect and
        /// returns before TypedMessage is cleared, so the typed text stays in the entry for a later
        /// try.
        /// </summary>
        async void SendMessageFunc()
        {
            if (SelectedEntity == null)
                return;
            if (!Client.IsConnected)
            {
                DisplayInAppToastMessage("...Waiting for the connection...", InfoType.connection, 5);
                ConnectServer();
                return;
            }
            // The text is copied and the entry cleared before sending, so the send works from the
            // copy.
            var typed = TypedMessage;
            TypedMessage = string.Empty;

            if (IsGalleryVisible)
            {
                await Task.Delay(500);
                SendImageMessage(typed);
            }
            else {
                SendPlainMessage(typed);
            }
        }

        /// <summary>
        /// Moves every joined group id into RemoveFromGroups and empties AddMeToGroups. If anything
        /// is to be removed, it queues one "#TurnOff#" DisconnectObj per nearby user. It serializes
        /// the result, clears local group and user state, then sends the JSON on "Channel1". Any
        /// exception is swallowed.
        /// </summary>
        private async void TurnOffGroupsFunc()
        {
            try
            {
                if (MyInfomGroup == null)
                    return;
                MyInfomGroup.RemoveFromGroups.AddRange(MyInfomGroup.AddMeToGroups);
                MyInfomGroup.AddMeToGroups.Clear();
                MyInfomGroup.MyInfo.MyConnectionId = MyInfo.MyConnectionId;
                // InGroups is given the AddMeToGroups list itself, which the line above has just
                // emptied.
                MyInfomGroup.MyInfo.InGroups = MyInfomGroup.AddMeToGroups;
                if (MyInfomGroup.RemoveFromGroups.Count > 0)
                {
                    // ToList takes a snapshot, so the loop does not enumerate NearByUsers
                    // directly.
                    foreach (var user in NearByUsers.ToList())
                    {
                        var byeObj = new DisconnectObj()
                        {
                            ToConnId = user.MyConnectionId,
                            RemoveConnId = MyInfo.MyConnectionId,
                            GroupId = "#TurnOff#"
                        };
                        MyInfomGroup.ByeList.Add(byeObj);
                    }
                }
                // Serialization happens before MyInfomGroup is set to null, so the JSON still
                // carries the removal and bye lists.
                var jsonToSend = JsonConvert.SerializeObject(MyInfomGroup);
                MyInfomGroup = null;
                MyGroupIds.Clear();
                UserConnectionIds.Clear();
                ClearNearByUsers();
                await Client.SendToServer<bool>("Channel1", jsonToSend);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs for each background location while subscribed. It waits 2 s and stops if
        /// MyBroadcastObj is null. With no Viewers it first asks the server to check the
        /// broadcaster object, and sends the location update only on a successful reply. With
        /// Viewers present, it sends the update directly.
        /// </summary>
        private async Task BroadcastFunc(object obj)
        {
            await Task.Delay(2000);
            if (MyBroadcastObj == null)
                return;
            try
            {
                SocialCam.Models.TransactionArgs serverResult;
                if (Viewers == null)
                {
                    serverResult = await Client.SendToServer<SocialCam.Models.TransactionArgs>("CheckMyBroadcasterObj", MyBroadcastObj.BroadcasterId);
                    // A null reply is shown as "Server Busy". A failed reply is shown with its
                    // Region text appended.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (serverResult == null)
                            _Caller.DisplayInAppToastMessage("Server Busy on setting location onBroadcast", InfoType.info, 10);
                        else if (!serverResult.IsSuccess)
                            _Caller.DisplayInAppToastMessage("Error on setting location on broadcast" + serverResult.Region, InfoType.imp, 10);
                        else
                        {
                            SendUpdateLocOnMyBroadcast();
                            DisplayInAppToastMessage("[You are broadcasting your location]", InfoType.broadcast, 7);
                        }
                    });
                }
                else {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SendUpdateLocOnMyBroadcast();
                        DisplayInAppToastMessage("[You are broadcasting your location]", InfoType.broadcast, 7);
                    });
                }


            }
            catch
            {

            }
        }

        /// <summary>
        /// Each recognised parameter sets jsonToSend, the server method and OnSecResponseAction. A
        /// single send then follows, and the action runs only when the server reports success.
        /// Every exception, including the validation ones, ends as a toast, and allowTap is
        /// restored afterwards.
        /// </summary>
        private async void InvokeBroadcastFunc(object obj)
        {
            allowTap = false;
            await Task.Delay(100);
            try
            {
                var invokeObj = obj.ToString();
                TransactionArgs ArgResult = null;
                Action OnSecResponseAction = null;
                string jsonToSend = null;
                string serverMethod = "InvokeLocBroadcast";
                if (invokeObj == "#StartBroadcast#")
                {
                    var listofSubs = ContactSearchVM.SelectedContactsFullPhone;
                    // The user's own number is dropped from the subscriber list. If it was the
                    // only one selected, the count becomes 0 and the start is refused.
                    listofSubs.Remove(MyInfo.FullPhone);
                    if (listofSubs.Count == 0)
                        throw new Exception("Select some contact to share location.");

                    var myLoc = MyInfo.MyLocation;

                    if (myLoc == null)
                        throw new Exception("Not found valid location to start broadcast.");
                    // The location time is converted to UTC before it is serialized into the
                    // broadcast object.
                    myLoc.DateTime = myLoc.DateTime.ToUniversalTime();
                    MyBroadcastObj = new LocBroadcast()
                    {
                        BroadcasterId = MyInfo.FullPhone,
                        BroadcasterGrp = MyBroadcastingGrpId,
                        InitalLocation = myLoc,
                        Subscriber = listofSubs,
                        IsBroadCasting = true,
                        DeviceInfo = MyInfo.MyDeviceInfo
                    };
                    jsonToSend = JsonConvert.SerializeObject(MyBroadcastObj);
                    OnSecResponseAction = () =>
                    {
                        DisplayInAppToastMessage("===========Broadcasting Now=============", InfoType.broadcast, 5);

                        IsBroadCasting = true;
                        // Unsubscribing first keeps repeated starts from registering a second
                        // handler for this view model.
                        MessagingCenter.Unsubscribe<XamarinMapExt.Models.GpsLocation>(this, "BackgroundTaskCompleted");
                        MessagingCenter.Subscribe<XamarinMapExt.Models.GpsLocation>(this, "BackgroundTaskCompleted", (loc) =>
                        {
                            // The task from BroadcastFunc is not awaited, so the message handler
                            // returns at once.
                            BroadcastFunc(loc);
                        });
                    };
                }
                else if (invokeObj == "#StopBroadcasting#")
                {
                    MyBroadcastObj.IsBroadCasting = false;
                    MyBroadcastObj.DeviceInfo = null;
                    jsonToSend = JsonConvert.SerializeObject(MyBroadcastObj);
                    OnSecResponseAction = () =>
                        {
                            DisplayInAppToastMessage("BROADCAST OFF.", InfoType.broadcast, 5);
                            IsBroadCasting = false;

                            MessagingCenter.Unsubscribe<XamarinMapExt.Models.GpsLocation>(this, "BackgroundTaskCompleted");
                            // Both the GpsLocation and the object subscriptions under this message
                            // name are removed, ending the per-location BroadcastFunc calls.
                            MessagingCenter.Unsubscribe<object>(this, "BackgroundTaskCompleted");

                        };
                }
                else if (invokeObj == "#NotifyBroadcast#")
                {
                    // A notification is built only while broadcasting. Otherwise nothing is sent
                    // and the user is told why.
                    serverMethod = "InvokeNotification";
                    if (IsBroadCasting)
                    {
                        var notifier = new Models.Notifier()
                        {
                            InvokeId = MyBroadcastObj.BroadcasterId,
                            InvokeOn = "BroadcastFunc",
                            Message = string.Format("{0} is broadcasting", MyInfo.FirstName)
                        };
                        jsonToSend = JsonConvert.SerializeObject(notifier);
                        OnSecResponseAction = () =>
                        {
                            DisplayInAppToastMessage("NOTIFICATION SENT", InfoType.info, 5);
                        };
                    }
                    else
                        throw new Exception("Start broadcasting to notify.");
                }
                // When offline, a failed result with "Check your connection." is built, so it
                // takes the same error path as a server refusal.
                if (Client.IsConnected)
                    ArgResult = await Client.SendToServer<SocialCam.Models.TransactionArgs>(serverMethod, jsonToSend);
                else
                    ArgResult = new TransactionArgs()
                    {
                        IsSuccess = false,
                        Region = "Check your connection."
                    };

                // A request the server did not take changes nothing here: its reason is shown as
                // the other failures are.
                if (ArgResult == null || !ArgResult.IsSuccess)
                    throw new Exception(ArgResult?.Region ?? "Server Busy on broadcast.");
                if (OnSecResponseAction != null)
                    OnSecResponseAction();
            }
            catch (Exception ex)
            {
                // IsBroadCasting is cleared only when no broadcast object exists. For example, a
                // first start with no contacts selected throws before MyBroadcastObj is assigned,
                // so the flag is reset. A later failure leaves the flag as it was.
                if (MyBroadcastObj == null)
                    IsBroadCasting = false;
                DisplayInAppToastMessage(ex.Message, InfoType.info, 10);
            }
            // This line is reached after both success and failure, because the catch handles every
            // Exception.
            allowTap = true;

        }

        /// <summary>
        /// Any parameter other than "saveCmd" just clears the name and key and toggles the form.
        /// "saveCmd" checks the trimmed name and key, a name length of 4 to 12, and
        /// case-insensitive uniqueness among SocialGroups, then sends CREATE. Every failure returns
        /// with the form still open and the reason in NewGroup.Message. Success falls through and
        /// closes the form.
        /// </summary>
        async void CreateGroupFunc(object obj)
        {
            NewGroup.Message = "Give a unique group name and pass key to create a new group.";
            if (obj != null
                && obj.ToString() == "saveCmd")
            {
                NewGroup.GroupName = NewGroup.GroupName.Trim();
                NewGroup.GroupKey = NewGroup.GroupKey.Trim();
                if (string.IsNullOrWhiteSpace(NewGroup.GroupName)
                    || string.IsNullOrWhiteSpace(NewGroup.GroupKey))
                {
                    var errMsg = "Group name or Pass key cannot be empty.";
                    ToastMessageCommand.Execute(errMsg);
                    NewGroup.Message = errMsg;
                    return;
                }
                // For example, "abc" (3 characters) is refused and "Hiking" (6) passes.
                if (NewGroup.GroupName.Length < 4
                    || NewGroup.GroupName.Length > 12)
                {
                    var errMsg = "The characters cannot be less than four or greater than 12 in group name.";
                    ToastMessageCommand.Execute(errMsg);
                    NewGroup.Message = errMsg;
                    return;
                }
                // The comparison is upper-cased, so "hiking" counts as a duplicate of an existing
                // "HIKING".
                if (SocialGroups.Any(g => g.GroupName.ToUpper() == NewGroup.GroupName.Trim().ToUpper()))
                {
                    var errMsg = "Group Alread exits.";
                    ToastMessageCommand.Execute(errMsg);
                    NewGroup.Message = errMsg;
                    return;
                }


                NewGroup.GroupName = NewGroup.GroupName.Trim();
                NewGroup.GroupKey = NewGroup.GroupKey.Trim();
                NewGroup.CreatedBy = MyInfo.FirstName;
                NewGroup.IsEnabled = true;
                NewGroup.Message = "Creating Group...";
                var serverResult = await ProcessGroup("CREATE", NewGroup, null);


                if (serverResult == null)
                {
                    NewGroup.Message = "Server Busy. Try Later.";
                    return;
                }
                if (serverResult.IsSuccess)
                {
                    // The reply object is split on '|': the first part is parsed as the group's
                    // Guid and the second as its creation time, converted to local time.
                    var t = serverResult.Obj.ToString().Split('|');
                    NewGroup.ID = Guid.Parse(t[0]);
                    NewGroup.Message = "In";
                    NewGroup.CreatedOn = DateTime.Parse(t[1]).ToLocalTime();
                    NewGroup.IsOwn = true;
                    NewGroup.IsOnline = true;
                    ProcessIChatOperation(NewGroup, EntityOperation.ADD, false);
                    // A fresh GroupViewModel replaces NewGroup, so the field clearing below
                    // affects the new form and not the group just added.
                    NewGroup = new GroupViewModel(DisplayType.Regular);


                }
                else {
                    NewGroup.Message = serverResult.Region;
                    return;
                }
            }
            NewGroup.GroupKey = "";
            NewGroup.GroupName = "";
            // Both visibility flags are toggled rather than set, so each call flips the form and
            // frame between shown and hidden.
            IsCreateGroupVisible = !IsCreateGroupVisible;
            IsFrameVisible = !IsFrameVisible;

        }
    }
}
