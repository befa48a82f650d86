// Stand-in for the SocialCam hub server: the hub SocialCamHub with the methods the app invokes. They relay
// messages, typing, receipts and remote clicks to the phones or connections they name, keep what offline
// phones miss until they connect (statuses until acked), keep groups with name, pass key, owner and members,
// and keep location broadcasts and who is told of them. Arguments and results are JSON strings where the app
// sends and reads strings; the app's handlers are called with one string. State lives in memory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SocialCamServer
{
    /// <summary>A SocialCam group, written for the app in the property names of its GroupViewModel.</summary>
    public class Group
    {
        public Guid ID;
        public string GroupName, GroupKey, CreatedBy, Owner;
        public DateTime CreatedOn = DateTime.UtcNow;
        public int Expire;
        public readonly HashSet<string> Members = new HashSet<string>();

        public JObject ToJson(string phone)
        {
            return new JObject
            {
                ["ID"] = ID.ToString(), ["GroupName"] = GroupName, ["GroupKey"] = GroupKey, ["CreatedBy"] = CreatedBy,
                ["CreatedOn"] = CreatedOn, ["Expire"] = Expire, ["IsOwn"] = Owner == phone
            };
        }
    }

    public static class SocialCamHub
    {
        static readonly object L = new object();
        /// <summary>Message packets for phones that had no connection, by phone.</summary>
        static readonly Dictionary<string, List<JObject>> Unreached = new Dictionary<string, List<JObject>>();
        /// <summary>Statuses (receipts and deletes) by phone and message id, kept until the phone sends ChannelAckDel.</summary>
        static readonly Dictionary<string, Dictionary<string, string>> Statuses = new Dictionary<string, Dictionary<string, string>>();
        static readonly Dictionary<Guid, Group> Groups = new Dictionary<Guid, Group>();
        /// <summary>Location broadcasts by broadcaster phone, and the subscribers' connections told of each: its viewers.</summary>
        static readonly Dictionary<string, JObject> Broadcasts = new Dictionary<string, JObject>();
        static readonly Dictionary<string, HashSet<Conn>> Viewers = new Dictionary<string, HashSet<Conn>>();
        /// <summary>What each phone told of itself through UpdateThisInfo, by "phone|what".</summary>
        static readonly Dictionary<string, string> Infos = new Dictionary<string, string>();

        static SocialCamHub()
        {
            // The fixed group every user is offered, entered by its id with the key 0000.
            var g = new Group
            {
                ID = Guid.Parse("9e25baa0-f321-4308-ab18-7b7b07321697"), GroupName = "SocialCamGrp", GroupKey = "0000",
                CreatedBy = "IxdeLio", CreatedOn = DateTimeOffset.Parse("2016-09-24T07:00:00-05:00").UtcDateTime, Expire = int.MaxValue
            };
            Groups[g.ID] = g;
        }

        #region Connections

        /// <summary>Answers one hub invocation {"H","M","A","I"} with {"I","R"} or {"I","E"}.</summary>
        public static string Dispatch(Conn c, string data)
        {
            var invocation = JObject.Parse(data ?? "{}");
            var result = new JObject { ["I"] = invocation["I"] };
            try
            {
                if (!string.Equals((string)invocation["H"], "SocialCamHub", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"'{invocation["H"]}' Hub could not be resolved.");
                lock (L)
                    result["R"] = Invoke(c, c.Phone, (string)invocation["M"] ?? "", invocation["A"] as JArray ?? new JArray());
            }
            catch (Exception e)
            {
                result["E"] = e.Message;
            }
            return result.ToString(Formatting.None);
        }

        /// <summary>On start: what the phone missed, the statuses it has not acked, and what it has not told.</summary>
        public static void OnConnected(Conn c)
        {
            lock (L)
            {
                if (c.Phone == null)
                    return;
                if (Unreached.Remove(c.Phone, out var missed))
                    c.Call("getUnreachedMessage", new JArray(missed.Select(p => p.ToString(Formatting.None))).ToString(Formatting.None));
                if (Statuses.TryGetValue(c.Phone, out var statuses))
                    foreach (var s in statuses.Values)
                        c.Call("getMessageStatus", s);
                // What the phone has not told through UpdateThisInfo yet is asked for: its name and its push id.
                var asks = new[] { "UserInfo", "GetPushRegIds" }.Where(m => !Infos.ContainsKey(c.Phone + "|" + (m == "UserInfo" ? m : "ManagePushReg"))).ToList();
                if (asks.Count > 0)
                    c.Call("getInfo", JsonConvert.SerializeObject(asks));
            }
        }

        /// <summary>Says bye for a gone connection to those present in a group with it, and drops it from the viewers.</summary>
        public static void OnDisconnected(Conn c)
        {
            lock (L)
            {
                foreach (var other in Transport.Conns.Values.Where(x => x.Groups.Overlaps(c.Groups)))
                    other.Call("byeFriend", Bye(other.Id, c.Id, "#DISCONNECT#"));
                foreach (var v in Viewers.Where(v => v.Value.Remove(c)).ToList())
                    SendViewers(v.Key);
            }
        }

        static IEnumerable<Conn> Of(string phone)
        {
            return Transport.Conns.Values.Where(c => c.Connected && c.Phone == phone);
        }

        #endregion

        static JToken Invoke(Conn c, string me, string method, JArray a)
        {
            JObject p;
            switch (method.ToLowerInvariant())
            {
                case "channelm":
                    // [SendMessage | DeleteMessage, connection ids (null), packet]
                    p = Parse(Arg(a, 2));
                    if (Arg(a, 0) == "DeleteMessage")
                        DeleteMessage(me, p);
                    else
                        SendMessage(me, p);
                    return null;
                case "istyping":
                    foreach (var x in Recipients(Parse(Arg(a, 0)), me).SelectMany(Of))
                        x.Call("istyping", Arg(a, 0));
                    return null;
                case "channela":
                    // [message id, Delivered | Seen, chat id at the sender, original sender]
                    var receipt = JArray.Parse(Arg(a, 0));
                    Status((string)receipt[3], (string)receipt[0], new JArray(receipt[0], receipt[1], receipt[2]));
                    return null;
                case "channelackdel":
                    if (Statuses.TryGetValue(me, out var acked))
                        acked.Remove(Arg(a, 0) ?? "");
                    return null;
                case "groupchannel":
                    // {Method, CID, Data: the group, Sender, Arg1}
                    p = Parse(Arg(a, 0));
                    var data = p["Data"];
                    return GroupOp(c, me ?? (string)p["Sender"], (string)p["Method"],
                        data?.Type == JTokenType.String ? Parse((string)data) : data as JObject ?? new JObject());
                case "ingrp":
                    GroupOp(c, me, "INGRP", new JObject { ["ID"] = Arg(a, 0) });
                    return null;
                case "creategroup":
                case "entergroup":
                case "rejoingroup":
                case "removegroup":
                    // The older group calls: {"Args":"<group id>"}, answered as a JSON string.
                    var op = method.ToLowerInvariant() switch { "creategroup" => "CREATE", "entergroup" => "ENTER", "rejoingroup" => "INGRP", _ => "DELETE" };
                    return GroupOp(c, me, op, new JObject { ["ID"] = Parse(Arg(a, 0))["Args"] }).ToString(Formatting.None);
                case "getmygroups":
                    foreach (var g in Groups.Values.Where(g => g.Members.Contains(Arg(a, 0) ?? me)))
                        c.Groups.Add(g.ID.ToString());
                    YourGroups(c);
                    return null;
                case "channel1":
                    // [InfomGroup] or [LocSubscribeToThisUser, {ParentId, PhN} or a LocBroadcast]
                    if (Arg(a, 0) == "LocSubscribeToThisUser")
                        return Unsubscribe(me, Parse(Arg(a, 1)));
                    return Channel1(c, Parse(Arg(a, 0)));
                case "channel2":
                    // {MyInfo, ToConnectionId}
                    p = Parse(Arg(a, 0));
                    if (Transport.Conns.TryGetValue((string)p["ToConnectionId"] ?? "", out var friend))
                        Introduce(friend, "hiFriend", me, Text(p["MyInfo"]));
                    return null;
                case "channel3":
                    // [InformRemoteClick | InformRemoteControl, connection ids, {MyId, ...}]
                    var handler = Arg(a, 0) == "InformRemoteClick" ? "updateRemoteClick" : Arg(a, 0) == "InformRemoteControl" ? "updateRemoteControl" : throw new ArgumentException("Unknown " + Arg(a, 0));
                    foreach (var id in (a.Count > 1 ? a[1] as JArray : null)?.Values<string>() ?? Enumerable.Empty<string>())
                        if (Transport.Conns.TryGetValue(id, out var to))
                            to.Call(handler, Arg(a, 2));
                    return null;
                case "updatethisinfo":
                    // [UserInfo | AREyouOFF | ManagePushReg, value]
                    Infos[me + "|" + Arg(a, 0)] = Arg(a, 1);
                    return Answer(true, Arg(a, 0) + " updated.");
                case "startstopbroadcasting":
                    var arg = Arg(a, 0) ?? "";
                    if (arg.StartsWith("{"))
                        return StartBroadcast(me, Parse(arg));
                    if (arg == "#StopBroadcasting#")
                        return StopBroadcast(me);
                    // #NotifyBroadcast#, #StartBroadcast#: the stored broadcast goes on and is told again.
                    return Broadcasts.TryGetValue(me, out var mine) ? StartBroadcast(me, mine) : Answer(false, "No broadcast.");
                case "invokelocbroadcast":
                    p = Parse(Arg(a, 0));
                    return (bool?)p["IsBroadCasting"] == true ? StartBroadcast(me, p) : StopBroadcast((string)p["BroadcasterId"] ?? me);
                case "invokenotification":
                    // {InvokeId: the broadcaster, InvokeOn, Message}
                    p = Parse(Arg(a, 0));
                    return Live((string)p["InvokeId"] ?? me, out var b)
                        ? Answer(true, "Notified " + string.Join(",\r\n", Tell((string)b["BroadcasterId"])))
                        : Answer(false, "No broadcast.");
                case "checkmybroadcasterobj":
                    return Live(Arg(a, 0) ?? me, out b)
                        ? Answer(true, "Broadcasting.") : Answer(false, "No broadcast.");
                case "checkmybroadcasterifexists":
                    // The viewers follow the answer a moment later: the app takes them only of a broadcast it knows, and it
                    // takes in the answer on another thread than the viewers.
                    Task.Delay(1000).ContinueWith(_ => { lock (L) if (Broadcasts.ContainsKey(me)) SendViewers(me); });
                    return (Broadcasts.TryGetValue(me, out b) ? b : new JObject { ["BroadcasterId"] = me, ["IsBroadCasting"] = false }).ToString(Formatting.None);
                case "updateloconmybroadcast":
                    // {BroadcasterId, InitalLocation}: kept, and sent on to the viewers.
                    p = Parse(Arg(a, 0));
                    var from = (string)p["BroadcasterId"] ?? me;
                    Locate(from, p["InitalLocation"], new JObject { ["MyId"] = from, ["MyLocation"] = p["InitalLocation"] }.ToString(Formatting.None));
                    return null;
                case "broadcastlocation":
                    // [broadcast group "<phone>-0101-<device>", {MyId, MyLocation}]
                    var group = Broadcasts.Values.FirstOrDefault(x => (string)x["BroadcasterGrp"] == Arg(a, 0));
                    Locate((string)group?["BroadcasterId"] ?? me, Parse(Arg(a, 1))["MyLocation"], Arg(a, 1));
                    return null;
                default:
                    throw new MissingMethodException($"'{method}' method could not be resolved.");
            }
        }

        #region Messages

        /// <summary>Relays a packet as getMyMessage to the recipient phone or the group's members; keeps it for those offline.</summary>
        static void SendMessage(string me, JObject p)
        {
            var json = p.ToString(Formatting.None);
            var kept = false;
            foreach (var to in Recipients(p, me))
            {
                var conns = Of(to).ToList();
                conns.ForEach(x => x.Call("getMyMessage", json));
                if (conns.Count > 0)
                    continue;
                if (!Unreached.TryGetValue(to, out var queue))
                    Unreached[to] = queue = new List<JObject>();
                queue.Add(p);
                kept = true;
            }
            // The sender learns that the server holds the message for a phone that is offline.
            if (kept)
                foreach (var x in Of(me))
                    x.Call("getUnreachedMessageStatus", new JObject { ["ErrorCode"] = 0, ["ExtraInfo"] = p["Mid"], ["Message"] = "Sent" }.ToString(Formatting.None));
        }

        /// <summary>Takes a message back: from the queues it waits in, else as a DELETETHIS status under the chat id each side knows.</summary>
        static void DeleteMessage(string me, JObject p)
        {
            var mid = (string)p["Mid"];
            var chat = IsGroup(p) ? (string)p["RId"] : (string)p["Sid"] ?? me;
            foreach (var to in Recipients(p, me))
                if (!(Unreached.TryGetValue(to, out var queue) && queue.RemoveAll(q => (string)q["Mid"] == mid) > 0))
                    Status(to, mid, new JArray(mid, "DELETETHIS", chat));
        }

        /// <summary>Sends a status as getMessageStatus and keeps it for the phone until acked.</summary>
        static void Status(string phone, string mid, JArray status)
        {
            if (!Statuses.TryGetValue(phone, out var kept))
                Statuses[phone] = kept = new Dictionary<string, string>();
            kept[mid] = status.ToString(Formatting.None);
            foreach (var x in Of(phone))
                x.Call("getMessageStatus", kept[mid]);
        }

        /// <summary>The phone RId of a private packet, or the other members of the group RId.</summary>
        static IEnumerable<string> Recipients(JObject p, string me)
        {
            var rid = (string)p["RId"];
            if (!IsGroup(p))
                return new[] { rid };
            if (!Guid.TryParse(rid, out var id) || !Groups.TryGetValue(id, out var g))
                throw new ArgumentException("No group " + rid);
            return g.Members.Where(m => m != me).ToList();
        }

        static bool IsGroup(JObject p)
        {
            return string.Equals(p["IsGrp"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Groups

        /// <summary>CREATE (or New), ENTER with name and key, INGRP, DELETE (the owner deletes, a member leaves), UPDATE by the owner.</summary>
        static JObject GroupOp(Conn c, string me, string op, JObject d)
        {
            Guid.TryParse(Field(d, "ID", "Id"), out var id);
            Groups.TryGetValue(id, out var g);
            string name = Field(d, "GroupName", "GN")?.Trim(), key = Field(d, "GroupKey", "GK")?.Trim();
            var named = string.IsNullOrEmpty(name) ? null : Groups.Values.FirstOrDefault(x => string.Equals(x.GroupName, name, StringComparison.OrdinalIgnoreCase));
            switch (op?.ToUpperInvariant())
            {
                case "CREATE":
                case "NEW":
                    if (named != null || g != null)
                        return Answer(false, "Group already exists.");
                    if (string.IsNullOrEmpty(name) && id == Guid.Empty)
                        return Answer(false, "Group name cannot be empty.");
                    g = new Group
                    {
                        ID = id == Guid.Empty ? Guid.NewGuid() : id, GroupName = name, GroupKey = key, Owner = me,
                        CreatedBy = Field(d, "CreatedBy", "GCB") ?? me, Expire = int.TryParse(Field(d, "Expire", "EXP"), out var e) ? e : 0
                    };
                    Groups[g.ID] = g;
                    Join(c, me, g);
                    return Answer(true, "Group created.", g.ID + "|" + g.CreatedOn.ToString("o"));
                case "ENTER":
                    g = g ?? named;
                    if (g == null)
                        return Answer(false, "Group not found.");
                    if (key != null && key != g.GroupKey)
                        return Answer(false, "Wrong pass key.");
                    Join(c, me, g);
                    return Answer(true, "You are in " + g.GroupName + ".", g.ToJson(me));
                case "INGRP":
                    if (g == null || !g.Members.Contains(me))
                        return Answer(false, "Not a member anymore.");
                    Join(c, me, g);
                    return Answer(true, "In");
                case "DELETE":
                    if (g == null)
                        return Answer(false, "Group not found.");
                    c.Groups.Remove(g.ID.ToString());
                    if (g.Owner != me)
                    {
                        g.Members.Remove(me);
                        return Answer(true, "You left " + g.GroupName + ".");
                    }
                    Groups.Remove(g.ID);
                    foreach (var x in g.Members.Where(m => m != me).SelectMany(Of))
                    {
                        x.Groups.Remove(g.ID.ToString());
                        x.Call("deleteGroup", g.ID.ToString());
                    }
                    return Answer(true, "Group deleted.");
                case "UPDATE":
                    if (g == null || g.Owner != me)
                        return Answer(false, "Only the owner updates a group.");
                    if (named != null && named != g)
                        return Answer(false, "Group already exists.");
                    g.GroupName = name ?? g.GroupName;
                    g.GroupKey = key ?? g.GroupKey;
                    var told = g.Members.Where(m => m != me).ToList();
                    told.SelectMany(Of).ToList().ForEach(YourGroups);
                    return Answer(true, "Notified " + string.Join(",\r\n", told));
            }
            return Answer(false, "Unknown method " + op);
        }

        static void Join(Conn c, string me, Group g)
        {
            g.Members.Add(me);
            c.Groups.Add(g.ID.ToString());
        }

        /// <summary>Sends the connection the groups its phone is in, as yourGroups.</summary>
        static void YourGroups(Conn c)
        {
            var mine = new JArray(Groups.Values.Where(g => g.Members.Contains(c.Phone)).Select(g => g.ToJson(c.Phone)));
            c.Call("yourGroups", Answer(true, "Your groups.", mine).ToString(Formatting.None));
        }

        /// <summary>InfomGroup: leaves RemoveFromGroups, sends each ByeList entry as byeFriend, joins AddMeToGroups and says helloGroup there.</summary>
        static JToken Channel1(Conn c, JObject p)
        {
            foreach (var g in Strings(p["RemoveFromGroups"]))
                c.Groups.Remove(g);
            foreach (var bye in (p["ByeList"] as JArray ?? new JArray()).OfType<JObject>())
                if (Transport.Conns.TryGetValue((string)bye["ToConnId"] ?? "", out var to))
                    to.Call("byeFriend", bye.ToString(Formatting.None));
            var joined = Strings(p["AddMeToGroups"]).ToList();
            joined.ForEach(g => c.Groups.Add(g));
            foreach (var x in Transport.Conns.Values.Where(x => x != c && joined.Any(x.Groups.Contains)).ToList())
                Introduce(x, "helloGroup", c.Phone, Text(p["MyInfo"]));
            return true;
        }

        /// <summary>Sends the connection a user's MyInfo; once it knows a broadcaster it subscribes to, it is told of the broadcast.</summary>
        static void Introduce(Conn x, string handler, string phone, string myInfo)
        {
            x.Call(handler, myInfo);
            if (phone != null && x.Knows.Add(phone) && Live(phone, out var b) && Subscribers(b).Contains(x.Phone))
                Tell(phone);
        }

        static string Bye(string to, string gone, string group)
        {
            return new JObject { ["ToConnId"] = to, ["RemoveConnId"] = gone, ["GroupId"] = group }.ToString(Formatting.None);
        }

        #endregion

        #region Location broadcasts

        static JObject StartBroadcast(string me, JObject b)
        {
            var id = (string)b["BroadcasterId"] ?? me;
            b["BroadcasterId"] = id;
            if (b["ID"] == null || b["ID"].Type == JTokenType.Null)
                b["ID"] = Guid.NewGuid().ToString();
            b["IsBroadCasting"] = true;
            b["BroadcastState"] = "Start";
            Broadcasts[id] = b;
            return Answer(true, "Notified " + string.Join(",\r\n", Tell(id)));
        }

        static JObject StopBroadcast(string id)
        {
            if (!Broadcasts.TryGetValue(id, out var b))
                return Answer(false, "No broadcast.");
            b["IsBroadCasting"] = false;
            b["BroadcastState"] = "Stop";
            foreach (var x in Watchers(id))
                x.Call("invokeLocBroadcast", b.ToString(Formatting.None));
            Watchers(id).Clear();
            SendViewers(id);
            return Answer(true, "Broadcast stopped.");
        }

        /// <summary>The phone stops viewing the broadcast of PhN (or BroadcasterId) and leaves its subscribers.</summary>
        static JObject Unsubscribe(string me, JObject p)
        {
            var id = (string)p["PhN"] ?? (string)p["BroadcasterId"] ?? "";
            if (!Broadcasts.TryGetValue(id, out var b))
                return Answer(false, "No broadcast.");
            b["Subscriber"] = new JArray(Subscribers(b).Where(s => s != me));
            Watchers(id).RemoveWhere(x => x.Phone == me);
            SendViewers(id);
            return Answer(true, "Unsubscribed.");
        }

        /// <summary>Sends invokeLocBroadcast to the subscribers' connections not told yet that know the broadcaster (the app
        /// follows only a user it knows); answers the subscribers.</summary>
        static List<string> Tell(string id)
        {
            var b = Broadcasts[id];
            var subscribers = Subscribers(b);
            foreach (var x in subscribers.SelectMany(Of).Where(x => x.Knows.Contains(id)).ToList())
                if (Watchers(id).Add(x))
                    x.Call("invokeLocBroadcast", b.ToString(Formatting.None));
            SendViewers(id);
            return subscribers;
        }

        /// <summary>Tells the broadcaster who views its broadcast, as myBroadcastInfo.</summary>
        static void SendViewers(string id)
        {
            var phones = JsonConvert.SerializeObject(Watchers(id).Select(x => x.Phone).Distinct());
            foreach (var x in Of(id))
                x.Call("myBroadcastInfo", new JObject { ["INFO_TYPE"] = "VIEWER", ["Message"] = phones }.ToString(Formatting.None));
        }

        /// <summary>Keeps the broadcaster's last location and sends it to the viewers as updateLocation.</summary>
        static void Locate(string id, JToken location, string update)
        {
            if (Broadcasts.TryGetValue(id, out var b) && location != null)
                b["InitalLocation"] = location;
            foreach (var x in Watchers(id))
                x.Call("updateLocation", update);
        }

        static HashSet<Conn> Watchers(string id)
        {
            if (!Viewers.TryGetValue(id, out var set))
                Viewers[id] = set = new HashSet<Conn>();
            return set;
        }

        /// <summary>The broadcaster's broadcast, when it is on.</summary>
        static bool Live(string broadcaster, out JObject b) => Broadcasts.TryGetValue(broadcaster, out b) && (bool)b["IsBroadCasting"];

        static List<string> Subscribers(JObject b)
        {
            return Strings(b["Subscriber"]).ToList();
        }

        #endregion

        #region JSON

        /// <summary>A TransactionArgs of the app: IsSuccess, Region (the text shown), Obj.</summary>
        static JObject Answer(bool ok, string region, JToken obj = null)
        {
            return new JObject { ["IsSuccess"] = ok, ["Region"] = region, ["Obj"] = obj, ["Args"] = null };
        }

        /// <summary>Argument i as the app sent it: a string, or the JSON text of anything else.</summary>
        static string Arg(JArray a, int i)
        {
            return a.Count <= i || a[i].Type == JTokenType.Null ? null : Text(a[i]);
        }

        static string Text(JToken t)
        {
            return t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }

        static JObject Parse(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
        }

        static string Field(JObject d, params string[] names)
        {
            return names.Select(n => Text(d.GetValue(n, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(v => v != null);
        }

        static IEnumerable<string> Strings(JToken t)
        {
            return (t as JArray)?.Values<string>() ?? Enumerable.Empty<string>();
        }

        #endregion
    }
}
