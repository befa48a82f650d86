/*
 * Loads the app's saved chat state from the platform preference store and turns its JSON into view
 * models, resolving the store through DependencyService on every read. The "SocDic" setting maps
 * preference keys to item types. Each key's value is a JSON object that becomes a user or group
 * chat, and each chat's ActId key holds a JSON array of activities that becomes its message list
 * with date separators, unseen counts and last-item data. Load_AllEntities builds chats and
 * activities in one pass, while Load_IChatOnly followed by Load_IChatAcitivites does the same in
 * two steps. Every loader replaces AllGroupsAndUsers with a list sorted newest first, and any
 * message with a device path is collected into MsgImages. The constructor reads the owner's
 * contact and saved map settings, and the Get_ helpers read single settings with defaults.
 */
using Newtonsoft.Json.Linq;
using SocialCam.Models;
using Xamarin.Forms;
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json;

namespace SocialCam.ViewModels
{
  public class DataLoader
  {
    /// <summary>
    /// Used as Title2 on every sent message built by Get_SentMsgViewModel, while received messages
    /// take their title from the stored JSON.
    /// </summary>
    public const string ME = "Me";
    public const int MIN_QUALITY_VALUE = 24;
    /// <summary>
    /// The loaders never edit this list in place; each assigns a new list ordered by LastUpdate,
    /// newest first, so hold no reference to an old instance.
    /// </summary>
    public List<IChat> AllGroupsAndUsers { get; set; }
    /// <summary>
    /// Keys are preference keys whose values hold each chat's JSON. The map is reloaded from the
    /// "SocDic" setting and reset to empty when a load throws.
    /// </summary>
    public Dictionary<string, ItemType> SocDic { get; set; }
    public MyInfo MyInfo { get; set; }
    /// <summary>
    /// Callback supplied by the constructor's caller and handed to every loaded chat as its
    /// PersistDelegate.
    /// </summary>
    private System.Action<IChat, bool> PersistAll { get; set; }
    /// <summary>
    /// Filled as a side effect of building sent or received messages whose device path is
    /// non-blank. Load_IChatAcitivites and Load_AllEntities clear it first; Load_IChatOnly leaves
    /// it untouched.
    /// </summary>
    public List<IMessageItem> MsgImages { get; private set; }
    public MapPersist LocationManager { get; set; }
    public DataLoader(System.Action<IChat, bool> persistAll)
    {
      MsgImages = new List<IMessageItem>();
      AllGroupsAndUsers = new List<IChat>();
      SocDic = new Dictionary<string, ItemType>();
      PersistAll = persistAll;
      // AppInfo.OwnerInfoStr is static, so the preference is read only once and later instances
      // reuse the cached string.
      if (AppInfo.OwnerInfoStr == null)
      {
        AppInfo.OwnerInfoStr = DependencyService.Get<IPreference>().GetLocalSettingValue("OwnerInfo");
      }
      MyInfo = new MyInfo { MyContact = JsonConvert.DeserializeObject<SocialContact>(AppInfo.OwnerInfoStr) };
      // Must run before the next line, because it is what assigns LocationManager, which that line
      // dereferences.
      Load_LocPersist();
      MyInfo.MyLocation = LocationManager.Location;
    }
    private void Load_LocPersist()
    {
      var str = DependencyService.Get<IPreference>().GetLocalSettingValue("LocPersist");
      if (str == null)
      {
        // Defaults used when no location settings have been saved yet.
        LocationManager = new MapPersist { Zoom = 15, Radius = 150 };
      }
      else
      {
        LocationManager = JsonConvert.DeserializeObject<MapPersist>(str);
        if (LocationManager != null && LocationManager.Location != null)
        {
          // The saved time is converted to local time after reading. Persist_LocPersist writes the
          // whole object back under the same key.
          LocationManager.Location.DateTime = LocationManager.Location.DateTime.ToLocalTime();
        }
      }
    }
    /// <summary>
    /// Serializes the current LocationManager, including any changed zoom, radius or location, so
    /// the next Load_LocPersist restores it.
    /// </summary>
    public void Persist_LocPersist()
    {
      DependencyService.Get<IPreference>().UpdateLocalSetting("LocPersist", JsonConvert.SerializeObject(LocationManager));
    }

    /// <summary>
    /// A missing setting counts as allowed. A stored value must be text that bool.Parse accepts,
    /// otherwise the FormatException reaches the caller.
    /// </summary>
    internal bool Get_NearBy()
    {
      var ret = DependencyService.Get<IPreference>().GetLocalSettingValue("AllowedGPS");
      if (ret == null)
      { ret = true.ToString(); }
      return bool.Parse(ret);
    }

    /// <summary>
    /// Returns null when nothing is stored, so callers must handle the absent case.
    /// </summary>
    internal LocBroadcast Get_MyBroadcastObj()
    {
      var ret = DependencyService.Get<IPreference>().GetLocalSettingValue("MyBK123");
      if (ret != null)
      { return JsonConvert.DeserializeObject<LocBroadcast>(ret); }
      else
      { return null; }
    }

    /// <summary>
    /// Same rule as Get_NearBy: absent means true, and bad text throws.
    /// </summary>
    internal bool Get_AllowConnect()
    {
      var ret = DependencyService.Get<IPreference>().GetLocalSettingValue("AllowConnect");
      if (ret == null)
      { ret = true.ToString(); }
      return bool.Parse(ret);
    }

    /// <summary>
    /// Absent means true; any stored value is parsed strictly with bool.Parse.
    /// </summary>
    internal bool Get_ShowPreview()
    {
      var ret = DependencyService.Get<IPreference>().GetLocalSettingValue("ShowPreview");
      if (ret == null)
      { ret = true.ToString(); }
      return bool.Parse(ret);
    }

    /// <summary>
    /// Returns the raw stored string, or null when the setting was never written.
    /// </summary>
    internal string Get_FirstView()
    {
      return DependencyService.Get<IPreference>().GetLocalSettingValue("FirstView");
    }
    /// <summary>
    /// Defaults to 34 when unset. A stored value is parsed with int.Parse, so non-numeric text
    /// throws and no range check is applied.
    /// </summary>
    internal int Get_PicQuality()
    {
      int quality;
      var str = DependencyService.Get<IPreference>().GetLocalSettingValue("PicQuality");
      if (str == null)
      { quality = 34; }
      else
      { quality = int.Parse(str); }
      return quality;
    }

    /// <summary>
    /// Defaults to 30 seconds when unset; a stored value replaces it as is.
    /// </summary>
    internal int Get_RemoteTimeInSec()
    {
      var time = 30;
      var str = DependencyService.Get<IPreference>().GetLocalSettingValue("RemoteTimeInSec");
      if (str != null)
      { time = int.Parse(str); }
      return time;
    }

    /// <summary>
    /// A missing or blank setting yields a new empty PushNotify instead of null.
    /// </summary>
    internal PushNotify PushRegId()
    {
      PushNotify regId = null;
      var str = DependencyService.Get<IPreference>().GetLocalSettingValue("PushRegId");
      if (string.IsNullOrWhiteSpace(str))
      {
        regId = new PushNotify();
      }
      else { regId = JsonConvert.DeserializeObject<PushNotify>(str); }
      return regId;
    }

    /// <summary>
    /// Absent means false, the opposite default from the other flag getters.
    /// </summary>
    internal bool Get_NeverAskForSocialCamGrp()
    {
      var str = DependencyService.Get<IPreference>().GetLocalSettingValue("NeverAskForSocialCamGrp");
      return str == null ? false : bool.Parse(str);
    }
    /// <summary>
    /// Builds chat objects without their activities; Load_IChatAcitivites must run afterwards to
    /// fill them. A blank "SocDic" setting returns true and leaves the current lists as they were.
    /// Any exception resets both collections to empty and returns false.
    /// </summary>
    internal bool Load_IChatOnly()
    {
      try
      {
        var itemList = new List<IChat>();
        var socStr = DependencyService.Get<IPreference>().GetLocalSettingValue("SocDic");
        if (string.IsNullOrWhiteSpace(socStr))
        {
          return true;
        }
        SocDic = JsonConvert.DeserializeObject<Dictionary<string, ItemType>>(socStr);
        foreach (var item in SocDic)
        {
          // Each SocDic key is itself a preference key that holds that chat's JSON object.
          var itemStr = DependencyService.Get<IPreference>().GetLocalSettingValue(item.Key);
          if (string.IsNullOrWhiteSpace(itemStr)) continue;
          var itemValue = item.Value;
          // Entries with a blank value or an Error type are skipped. Types other than User and
          // Group fall to the default branch and are skipped too.
          if (itemValue == ItemType.Error) continue;
          var jOb = JsonConvert.DeserializeObject<JObject>(itemStr);
          switch (itemValue)
          {
            case ItemType.User:
              {
                var tContact = Get_MyInfoViewModel(jOb);
                itemList.Add(tContact);
                // The delegate is attached after the chat is added; both happen before the sort
                // below.
                tContact.PersistDelegate = PersistAll;
              }
              break;
            case ItemType.Group:
              {
                var gChat = Get_GroupViewModel(jOb);
                itemList.Add(gChat);
                gChat.PersistDelegate = PersistAll;
                break;
              }
            default:
              continue;
          }
        }
        // OrderByDescending is stable, so chats with equal LastUpdate keep their SocDic
        // enumeration order.
        AllGroupsAndUsers = new List<IChat>(itemList.OrderByDescending(a => a.LastUpdate));
        return true;
      }
      catch
      {
        AllGroupsAndUsers = new List<IChat>();
        SocDic = new Dictionary<string, ItemType>();
        return false;
      }
    }
    /// <summary>
    /// Works on the chats already in AllGroupsAndUsers, clearing and rebuilding each one's
    /// Activities and MsgImages. On an exception it returns false without resetting the lists, so
    /// they may be partly rebuilt.
    /// </summary>
    internal bool Load_IChatAcitivites()
    {
      try
      {
        MsgImages.Clear();
        foreach (var chat in AllGroupsAndUsers)
        {
          if (chat is MyInfoViewModel)
          {
            var tContact = chat as MyInfoViewModel;
            tContact.Activities.Clear();
            var actStr = DependencyService.Get<IPreference>().GetLocalSettingValue(tContact.ActId);
            if (!string.IsNullOrWhiteSpace(actStr))
            {
              // Starts at DateTime's default value, so the first activity gets a date separator
              // unless it falls on that same day.
              var lastDate1 = new DateTime();
              var unseenCount = 0;
              IMessageItem head = null;
              IMessageItem lastedActivity = null;
              var tActJArray = JsonConvert.DeserializeObject<List<JObject>>(actStr);
              foreach (var actItem in tActJArray)
              {
                // A "True" or "False" IsSendType maps to Sent or Received; other text is read as a
                // MessageItemType name by IsSendTypeConverion.
                var itemType = IsSendTypeConverion(actItem.Property("IsSendType").Value.ToString());
                switch (itemType)
                {
                  case MessageItemType.Sent:
                    var sActivity = Get_SentMsgViewModel(actItem, tContact);
                    // HEAD points each message at the previous Sent or Received message, forming a
                    // backward chain; head ends on the newest one.
                    sActivity.HEAD = head;
                    // Adds a date separator to Activities before this message when its calendar
                    // day differs from the previous message's.
                    IsInfoAdded(ref lastDate1, sActivity.CreatedDate, tContact);
                    tContact.Activities.Add(sActivity);
                    head = sActivity;
                    break;
                  case MessageItemType.Received:
                    var rActivity = Get_ReceivedMsgViewModel(actItem, tContact);
                    rActivity.HEAD = head;
                    rActivity.OwnerImageSource = tContact.ProfilePicUrl;
                    IsInfoAdded(ref lastDate1, rActivity.CreatedDate, tContact);
                    tContact.Activities.Add(rActivity);

                    head = rActivity;
                    lastedActivity = rActivity;
                    // Only received messages count toward unseen; sent ones never do.
                    if (!rActivity.IsSeen)
                    {
                      unseenCount += 1;
                    }
                    break;
                  case MessageItemType.Status:
                    {
                      // Only one status item is kept: an earlier status is removed before the new
                      // one is added. Status items do not move head or add date separators.
                      var oldSts = tContact.Activities.FirstOrDefault(f => f.MessageType == MessageItemType.Status);
                      if (oldSts != null)
                      {
                        tContact.Activities.Remove(oldSts);
                      }
                      tContact.MsgStatus = new StatusMsgViewModel { SenderID = actItem.Property("SenderID").Value.ToString(), Message = actItem.Property("Message").Value.ToString() };
                      tContact.Activities.Add(tContact.MsgStatus);
                      break;
                    }
                }

              }
              // SetUnSeenCount is called only with a positive count, so a chat with none keeps
              // whatever count it already had.
              if (unseenCount > 0) { tContact.SetUnSeenCount(unseenCount); }
              if (head != null)
              {
                tContact.LastItem = head;
                var tempDT = head.CreatedDate;
                // LastUpdate only moves forward. For example, head at 10:00 against LastUpdate at
                // 09:00 gives about 0.042 days, which is above zero, so LastUpdate becomes 10:00.
                // An older head leaves it unchanged.
                if (tempDT.Subtract(tContact.LastUpdate).TotalDays > 0)
                {
                  tContact.LastUpdate = tempDT;
                }
              }
              if (lastedActivity != null)
              {
                // LastOnline takes the time of the last received message, so a chat with only sent
                // messages keeps its stored value.
                tContact.LastOnline = lastedActivity.CreatedDate;
              }
              if (tContact.Activities.Count > 0)
              {
                // A closing marker item is appended after all activities, but only when the list
                // is non-empty.
                tContact.Activities.Add(new InfoMsgViewModel { Message = "🌟🌟🌟🌟🌟" });
              }
            }
          }
          else if (chat is GroupViewModel)
          {
            // Groups follow the user path, except that they have no status handling, no owner
            // image on received messages and no LastOnline update.
            var gp = chat as GroupViewModel;
            gp.Activities.Clear();
            var actStr = DependencyService.Get<IPreference>().GetLocalSettingValue(gp.ActId);
            if (!string.IsNullOrWhiteSpace(actStr))
            {
              var lastDate1 = new DateTime();
              var unseenCount = 0;
              IMessageItem head = null;
              var tActJArray = JsonConvert.DeserializeObject<List<JObject>>(actStr);
              foreach (var actItem in tActJArray)
              {
                var itemType = IsSendTypeConverion(actItem.Property("IsSendType").Value.ToString());
                switch (itemType)
                {
                  case MessageItemType.Sent:
                    var sActivity = Get_SentMsgViewModel(actItem, gp);
                    sActivity.HEAD = head;
                    IsInfoAdded(ref lastDate1, sActivity.CreatedDate, gp);
                    gp.Activities.Add(sActivity);
                    head = sActivity;
                    break;
                  case MessageItemType.Received:
                    var rActivity = Get_ReceivedMsgViewModel(actItem, gp);
                    rActivity.HEAD = head;
                    IsInfoAdded(ref lastDate1, rActivity.CreatedDate, gp);
                    gp.Activities.Add(rActivity);
                    head = rActivity;
                    if (!rActivity.IsSeen)
                    {
                      unseenCount += 1;
                    }
                    break;
                  default:
                    break;
                }
              }
              if (unseenCount > 0) { gp.SetUnSeenCount(unseenCount); }
              if (head != null)
              {
                gp.LastItem = head;
                var tempDT = head.CreatedDate;
                if (tempDT.Subtract(gp.LastUpdate).TotalDays > 0)
                {
                  gp.LastUpdate = tempDT;
                }
              }
              if (gp.Activities.Count > 0)
              {
                gp.Activities.Add(new InfoMsgViewModel { Message = "🌟🌟🌟🌟🌟" });
              }
            }
          }
        }
        // Sorts again because the activity pass may have advanced LastUpdate on some chats.
        AllGroupsAndUsers = new List<IChat>(AllGroupsAndUsers.OrderByDescending(a => a.LastUpdate));
        return true;
      }
      catch
      {
        return false;
      }
    }
    /// <summary>
    /// Combines Load_IChatOnly and Load_IChatAcitivites: each chat is built from its JSON, its
    /// activities are loaded, and only then is it added. Its Activities start empty, so no clearing
    /// is needed. A blank "SocDic" returns true with the old lists kept, and any exception resets
    /// both collections and returns false.
    /// </summary>
    internal bool Load_AllEntities()
    {
      try
      {
        MsgImages.Clear();
        var itemList = new List<IChat>();
        var socStr = DependencyService.Get<IPreference>().GetLocalSettingValue("SocDic");
        if (string.IsNullOrWhiteSpace(socStr))
        {
          return true;
        }
        SocDic = JsonConvert.DeserializeObject<Dictionary<string, ItemType>>(socStr);
        foreach (var item in SocDic)
        {
          var itemStr = DependencyService.Get<IPreference>().GetLocalSettingValue(item.Key);
          if (string.IsNullOrWhiteSpace(itemStr)) continue;
          var itemValue = item.Value;
          if (itemValue == ItemType.Error) continue;
          var jOb = JsonConvert.DeserializeObject<JObject>(itemStr);
          switch (itemValue)
          {
            case ItemType.User:
              {
                var tContact = Get_MyInfoViewModel(jOb);
                // The activity array lives under a separate preference key named by the chat's
                // ActId.
                var actStr = DependencyService.Get<IPreference>().GetLocalSettingValue(tContact.ActId);
                if (!string.IsNullOrWhiteSpace(actStr))
                {
                  var lastDate1 = new DateTime();
                  var unseenCount = 0;
                  IMessageItem head = null;
                  IMessageItem lastedActivity = null;
                  var tActJArray = JsonConvert.DeserializeObject<List<JObject>>(actStr);
                  foreach (var actItem in tActJArray)
                  {
                    var itemType = IsSendTypeConverion(actItem.Property("IsSendType").Value.ToString());
                    switch (itemType)
                    {
                      case MessageItemType.Sent:
                        var sActivity = Get_SentMsgViewModel(actItem, tContact);
                        sActivity.HEAD = head;
                        IsInfoAdded(ref lastDate1, sActivity.CreatedDate, tContact);
                        tContact.Activities.Add(sActivity);
                        head = sActivity;
                        break;
                      case MessageItemType.Received:
                        var rActivity = Get_ReceivedMsgViewModel(actItem, tContact);
                        rActivity.HEAD = head;
                        rActivity.OwnerImageSource = tContact.ProfilePicUrl;
                        IsInfoAdded(ref lastDate1, rActivity.CreatedDate, tContact);
                        tContact.Activities.Add(rActivity);

                        head = rActivity;
                        lastedActivity = rActivity;
                        if (!rActivity.IsSeen)
                        {
                          unseenCount += 1;
                        }
                        break;
                      case MessageItemType.Status:
                        {
                          var oldSts = tContact.Activities.FirstOrDefault(f => f.MessageType == MessageItemType.Status);
                          if (oldSts != null)
                          {
                            tContact.Activities.Remove(oldSts);
                          }
                          tContact.MsgStatus = new StatusMsgViewModel { SenderID = actItem.Property("SenderID").Value.ToString(), Message = actItem.Property("Message").Value.ToString() };
                          tContact.Activities.Add(tContact.MsgStatus);
                          break;
                        }
                    }

                  }
                  if (unseenCount > 0) { tContact.SetUnSeenCount(unseenCount); }
                  if (head != null)
                  {
                    tContact.LastItem = head;
                    var tempDT = head.CreatedDate;
                    if (tempDT.Subtract(tContact.LastUpdate).TotalDays > 0)
                    {
                      tContact.LastUpdate = tempDT;
                    }
                  }
                  if (lastedActivity != null)
                  {
                    tContact.LastOnline = lastedActivity.CreatedDate;
                  }
                  if (tContact.Activities.Count > 0)
                  {
                    tContact.Activities.Add(new InfoMsgViewModel { Message = "🌟🌟🌟🌟🌟" });
                  }
                }
                // Added whether or not it had any activities.
                itemList.Add(tContact);
                tContact.PersistDelegate = PersistAll;
              }
              break;
            case ItemType.Group:
              {
                var gp = Get_GroupViewModel(jOb);
                var actStr = DependencyService.Get<IPreference>().GetLocalSettingValue(gp.ActId);
                if (!string.IsNullOrWhiteSpace(actStr))
                {
                  var lastDate1 = new DateTime();
                  var unseenCount = 0;
                  IMessageItem head = null;
                  var tActJArray = JsonConvert.DeserializeObject<List<JObject>>(actStr);
                  foreach (var actItem in tActJArray)
                  {
                    var itemType = IsSendTypeConverion(actItem.Property("IsSendType").Value.ToString());
                    switch (itemType)
                    {
                      case MessageItemType.Sent:
                        var sActivity = Get_SentMsgViewModel(actItem, gp);
                        sActivity.HEAD = head;
                        IsInfoAdded(ref lastDate1, sActivity.CreatedDate, gp);
                        gp.Activities.Add(sActivity);
                        head = sActivity;
                        break;
                      case MessageItemType.Received:
                        var rActivity = Get_ReceivedMsgViewModel(actItem, gp);
                        rActivity.HEAD = head;
                        IsInfoAdded(ref lastDate1, rActivity.CreatedDate, gp);
                        gp.Activities.Add(rActivity);
                        head = rActivity;
                        if (!rActivity.IsSeen)
                        {
                          unseenCount += 1;
                        }
                        break;
                      default:
                        break;
                    }
                  }
                  if (unseenCount > 0) { gp.SetUnSeenCount(unseenCount); }
                  if (head != null)
                  {
                    gp.LastItem = head;
                    var tempDT = head.CreatedDate;
                    if (tempDT.Subtract(gp.LastUpdate).TotalDays > 0)
                    {
                      gp.LastUpdate = tempDT;
                    }
                  }
                  if (gp.Activities.Count > 0)
                  {
                    gp.Activities.Add(new InfoMsgViewModel { Message = "🌟🌟🌟🌟🌟" });
                  }
                }
                itemList.Add(gp);
                gp.PersistDelegate = PersistAll;
                break;
              }
            default:
              continue;
          }

        }
        // Sorted by LastUpdate after the activity pass, so a chat's newest message decides its
        // place.
        AllGroupsAndUsers = new List<IChat>(itemList.OrderByDescending(a => a.LastUpdate));
        return true;
      }
      catch
      {
        AllGroupsAndUsers = new List<IChat>();
        SocDic = new Dictionary<string, ItemType>();
        return false;
      }
    }

    /// <summary>
    /// The nested "MyInfo" property is turned back into text and deserialized as a MyInfo. ENB and
    /// LAT are required: a missing property makes Property return null and the .Value access
    /// throws, which fails the whole load in the caller's catch. For users LAT sets LastOnline,
    /// while for groups it sets LastUpdate.
    /// </summary>
    private MyInfoViewModel Get_MyInfoViewModel(JObject obj)
    {
      return new MyInfoViewModel(JsonConvert.DeserializeObject<MyInfo>(obj.Property("MyInfo").Value.ToString()))
      {
        IsEnabled = Convert.ToBoolean(obj.Property("ENB").Value.ToString()),
        IsOnline = false,
        LastOnline = Convert.ToDateTime(obj.Property("LAT").Value.ToString()),
      };
    }
    /// <summary>
    /// Every listed property must be present and parseable. A bad GUID, date, bool or number throws
    /// and aborts the calling load. Groups always start offline with the Regular display type.
    /// </summary>
    private GroupViewModel Get_GroupViewModel(JObject obj)
    {
      return new GroupViewModel(DisplayType.Regular)
      {
        ID = Guid.Parse(obj.Property("ID").Value.ToString()),
        GroupName = obj.Property("GN").Value.ToString(),
        GroupKey = obj.Property("GK").Value.ToString(),
        CreatedBy = obj.Property("GCB").Value.ToString(),
        CreatedOn = Convert.ToDateTime(obj.Property("GCO").Value.ToString()),
        IsOwn = Convert.ToBoolean(obj.Property("OWN").Value.ToString()),
        Expire = int.Parse(obj.Property("EXP").Value.ToString()),
        IsEnabled = Convert.ToBoolean(obj.Property("ENB").Value.ToString()),
        IsOnline = false,
        LastUpdate = Convert.ToDateTime(obj.Property("LAT").Value.ToString())
      };
    }

    /// <summary>
    /// Compares only the date part. For example, a last date of day D at 23:50 and a current
    /// message at day D+1 00:10 differ, so a separator with DateString text is added and lastDate
    /// becomes the new time. Two messages on the same day add nothing.
    /// </summary>
    private bool IsInfoAdded(ref DateTime lastDate, DateTime currentActDate, IChat thisChat)
    {
      if (lastDate.Date != currentActDate.Date)
      {
        lastDate = currentActDate;
        thisChat.Activities.Add(new InfoMsgViewModel { Message = lastDate.DateString() });
        return true;
      }
      return false;
    }

    /// <summary>
    /// Every property except IsSeen must be present. IsSeen goes through ConvertJProToBool, so a
    /// missing or unparsable value means unseen. The message is linked to its chat and added to
    /// MsgImages when DPath is non-blank.
    /// </summary>
    private ReceivedMsgViewModel Get_ReceivedMsgViewModel(JObject aa, IChat thisChat)
    {
      var rActivity = new ReceivedMsgViewModel
      {
        ID = Guid.Parse(aa.Property("ID").Value.ToString()),
        SenderID = aa.Property("SenderID").Value.ToString(),
        Title2 = aa.Property("Title2").Value.ToString(),
        Header = aa.Property("Header").Value.ToString(),
        Message = aa.Property("Message").Value.ToString(),
        Link = aa.Property("Link").Value.ToString(),
        DevicePath = aa.Property("DPath").Value.ToString(),
        ReceivedOn = Convert.ToDateTime(aa.Property("OnTime").Value.ToString()),
        IsSeen = ConvertJProToBool(aa.Property("IsSeen"))
      };
      rActivity.BelongsTo = thisChat;
      if (!string.IsNullOrWhiteSpace(rActivity.DevicePath))
      {
        MsgImages.Add(rActivity);
      }
      return rActivity;
    }
    /// <summary>
    /// Sender and title come from the owner's info rather than the JSON, and a blank profile
    /// picture becomes a null image source. Sent messages carry no IsSeen state.
    /// </summary>
    private SentMsgViewModel Get_SentMsgViewModel(JObject aa, IChat thisChat)
    {
      var sActivity = new SentMsgViewModel
      {
        ID = Guid.Parse(aa.Property("ID").Value.ToString()),
        SenderID = MyInfo.FullPhone,
        Title2 = ME,
        OwnerImageSource = string.IsNullOrWhiteSpace(MyInfo.ProfilePicStr) ? null : MyInfo.ProfilePicStr,
        Header = aa.Property("Header").Value.ToString(),
        Message = aa.Property("Message").Value.ToString(),
        Link = aa.Property("Link").Value.ToString(),
        DevicePath = aa.Property("DPath").Value.ToString(),
        CreatedOn = Convert.ToDateTime(aa.Property("OnTime").Value.ToString())
      };
      sActivity.BelongsTo = thisChat;
      if (!string.IsNullOrWhiteSpace(sActivity.DevicePath))
      {
        MsgImages.Add(sActivity);
      }
      return sActivity;
    }
    /// <summary>
    /// Returns false when the property is absent or its text is not a valid bool, since TryParse
    /// leaves res false on failure.
    /// </summary>
    private bool ConvertJProToBool(JProperty aa)
    {
      var res = false;
      if (aa != null)
      {
        bool.TryParse(aa.Value.ToString(), out res);
      }
      return res;
    }

    /// <summary>
    /// Blank input gives Info. Bool text gives Sent for true and Received for false. Other text is
    /// parsed as an enum name or number.
    /// </summary>
    private MessageItemType IsSendTypeConverion(string value)
    {
      var res = MessageItemType.Info;
      if (!string.IsNullOrWhiteSpace(value))
      {
        bool bRes;
        if (bool.TryParse(value, out bRes))
        {
          res = bRes ? MessageItemType.Sent : MessageItemType.Received;
        }
        else
        {
          // On failure Enum.TryParse overwrites res with the enum's zero value rather than keeping
          // Info.
          Enum.TryParse(value, out res);
        }
      }
      return res;
    }
  }
}
