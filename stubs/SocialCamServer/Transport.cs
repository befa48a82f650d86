// Stand-in for the SocialCam hub server: the SignalR 2 wire protocol as the package
// Microsoft.AspNet.SignalR.Client 2.x speaks it: negotiate, connect and reconnect over server-sent events or
// long polling, poll, start, send, abort and ping, with one message buffer per connection.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;

namespace SocialCamServer
{
    /// <summary>One connection of the app: its phone (the MyNumber1 header) and the messages sent to it.</summary>
    public class Conn
    {
        public string Id, Phone;
        /// <summary>Set once a transport connected; until then the phone counts as offline on it.</summary>
        public bool Connected;
        /// <summary>Transport requests open now, and when the last one ended.</summary>
        public int Active;
        public DateTime Seen = DateTime.UtcNow;
        /// <summary>The groups this connection is present in (SocialCam groups and those joined by Channel1).</summary>
        public readonly HashSet<string> Groups = new HashSet<string>();
        /// <summary>The phones whose MyInfo this connection was sent (helloGroup, hiFriend): the users its app knows.</summary>
        public readonly HashSet<string> Knows = new HashSet<string>();

        readonly List<KeyValuePair<long, string>> buffer = new List<KeyValuePair<long, string>>();
        long last;
        TaskCompletionSource<bool> arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Calls the app's handler of that name with one string argument.</summary>
        public void Call(string handler, string arg)
        {
            var message = JsonConvert.SerializeObject(new { H = "SocialCamHub", M = handler, A = new[] { arg } });
            lock (buffer)
            {
                buffer.Add(new KeyValuePair<long, string>(++last, message));
                if (buffer.Count > 1000)
                    buffer.RemoveAt(0);
                Wake();
            }
        }

        /// <summary>Ends the waits of the open transport requests.</summary>
        public void Wake()
        {
            lock (buffer)
            {
                arrived.TrySetResult(true);
                arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>The messages after the cursor, the new cursor, and a task that ends when another one arrives.</summary>
        public (List<string> Messages, long Cursor, Task Arrival) Read(long cursor)
        {
            lock (buffer)
                return (buffer.Where(m => m.Key > cursor).Select(m => m.Value).ToList(), last, arrived.Task);
        }
    }

    public static class Transport
    {
        public static readonly ConcurrentDictionary<string, Conn> Conns = new ConcurrentDictionary<string, Conn>();
        const int KeepAlive = 10, DisconnectTimeout = 30, ConnectionTimeout = 110;
        // A connection with no transport open for DisconnectTimeout seconds is gone.
        static readonly Timer sweeper = new Timer(_ =>
        {
            foreach (var c in Conns.Values.Where(c => c.Active == 0 && (DateTime.UtcNow - c.Seen).TotalSeconds > DisconnectTimeout))
                Drop(c);
        }, null, 5000, 5000);

        public static async Task Handle(HttpContext ctx, string op)
        {
            var q = ctx.Request.Query;
            ctx.Response.Headers.CacheControl = "no-cache";
            if (op == "negotiate")
            {
                var conn = new Conn { Id = Guid.NewGuid().ToString(), Phone = ctx.Request.Headers["MyNumber1"] };
                Conns[conn.Id] = conn;
                await Json(ctx, JsonConvert.SerializeObject(new
                {
                    Url = "/signalr",
                    ConnectionToken = conn.Id,
                    ConnectionId = conn.Id,
                    KeepAliveTimeout = 2.0 * KeepAlive,
                    DisconnectTimeout = (double)DisconnectTimeout,
                    ConnectionTimeout = (double)ConnectionTimeout,
                    TryWebSockets = false,
                    ProtocolVersion = q["clientProtocol"].FirstOrDefault() ?? "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                }));
                return;
            }
            if (op == "ping")
            {
                await Json(ctx, "{\"Response\":\"pong\"}");
                return;
            }
            if (!Conns.TryGetValue(q["connectionToken"].ToString(), out var c))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            string phone = ctx.Request.Headers["MyNumber1"];
            if (!string.IsNullOrEmpty(phone))
                c.Phone = phone;
            // The client posts its form (data, messageId) without a Content-Type.
            var form = QueryHelpers.ParseQuery(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            switch (op)
            {
                case "start":
                    await Json(ctx, "{\"Response\":\"started\"}");
                    await ctx.Response.CompleteAsync();
                    SocialCamHub.OnConnected(c);
                    return;
                case "send":
                    await Json(ctx, SocialCamHub.Dispatch(c, form.GetValueOrDefault("data")));
                    return;
                case "abort":
                    Drop(c);
                    return;
                case "connect":
                case "reconnect":
                case "poll":
                    c.Connected = true;
                    Interlocked.Increment(ref c.Active);
                    try
                    {
                        long.TryParse(q["messageId"].FirstOrDefault() ?? form.GetValueOrDefault("messageId").FirstOrDefault(), out var cursor);
                        if (q["transport"] == "serverSentEvents")
                            await ServerSentEvents(ctx, c, cursor, op == "connect");
                        else
                            await LongPoll(ctx, c, cursor, op == "connect");
                    }
                    catch (Exception) when (ctx.RequestAborted.IsCancellationRequested)
                    {
                    }
                    finally
                    {
                        c.Seen = DateTime.UtcNow;
                        Interlocked.Decrement(ref c.Active);
                    }
                    return;
            }
            ctx.Response.StatusCode = 400;
        }

        static async Task ServerSentEvents(HttpContext ctx, Conn c, long cursor, bool connect)
        {
            ctx.Response.ContentType = "text/event-stream";
            var abort = ctx.RequestAborted;
            await Event(ctx, "initialized");
            if (connect)
                await Event(ctx, Frame(cursor, new List<string>(), true));
            while (!abort.IsCancellationRequested && Conns.ContainsKey(c.Id))
            {
                var (messages, last, arrival) = c.Read(cursor);
                cursor = last;
                if (messages.Count > 0)
                    await Event(ctx, Frame(cursor, messages, false));
                else if (await Task.WhenAny(arrival, Task.Delay(KeepAlive * 1000, abort)) != arrival && !abort.IsCancellationRequested)
                    await Event(ctx, "{}");
            }
        }

        static async Task LongPoll(HttpContext ctx, Conn c, long cursor, bool connect)
        {
            var (messages, last, arrival) = c.Read(cursor);
            // The connect answers at once; a poll waits for a message until ConnectionTimeout.
            if (!connect && messages.Count == 0)
            {
                await Task.WhenAny(arrival, Task.Delay(ConnectionTimeout * 1000, ctx.RequestAborted));
                (messages, last, _) = c.Read(cursor);
            }
            if (!ctx.RequestAborted.IsCancellationRequested)
                await Json(ctx, Frame(last, messages, connect));
        }

        static string Frame(long cursor, List<string> messages, bool init)
        {
            return "{\"C\":\"" + cursor + "\"" + (init ? ",\"S\":1" : "") + ",\"M\":[" + string.Join(",", messages) + "]}";
        }

        static async Task Event(HttpContext ctx, string data)
        {
            await ctx.Response.WriteAsync("data: " + data + "\n\n");
            await ctx.Response.Body.FlushAsync();
        }

        static Task Json(HttpContext ctx, string json)
        {
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            return ctx.Response.WriteAsync(json);
        }

        static void Drop(Conn c)
        {
            if (!Conns.TryRemove(c.Id, out _))
                return;
            c.Wake();
            SocialCamHub.OnDisconnected(c);
        }
    }
}
