// Stand-in for the SocialCam hub and image server (the real one can't be had): one host that speaks the
// SignalR 2 protocol under /signalr for the hub SocialCamHub, and keeps uploaded pictures and serves them
// back. The app reaches it through the setting HTTP_PROXY, so requests come in absolute form for the hosts
// the code names: only the path is routed on, whatever the host.
using System.Collections.Concurrent;
using SocialCamServer;

var app = WebApplication.CreateBuilder(args).Build();
var images = new ConcurrentDictionary<string, byte[]>();

app.Run(async ctx =>
{
    var path = ctx.Request.Path.Value ?? "";
    int at = path.IndexOf("/signalr/", StringComparison.OrdinalIgnoreCase);
    if (at >= 0)
    {
        await Transport.Handle(ctx, path.Substring(at + 9).ToLowerInvariant());
    }
    else if (path.EndsWith("/api/soc/upload", StringComparison.OrdinalIgnoreCase) && HttpMethods.IsPost(ctx.Request.Method))
    {
        // The app names every file "<phone>.<ext>", so each one is stored under a new name, which is
        // answered as plain text relative to the host.
        var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["socialcam"] : null;
        if (file == null)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var name = "uploads/" + Guid.NewGuid().ToString("N") + (ext == "" ? ".jpg" : ext);
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            images[name] = ms.ToArray();
        }
        ctx.Response.ContentType = "text/plain";
        await ctx.Response.WriteAsync(name);
    }
    else if (HttpMethods.IsGet(ctx.Request.Method) && images.TryGetValue(path.TrimStart('/').Replace("_thumb", ""), out var bytes))
    {
        // A "_thumb" path is answered with the picture itself.
        ctx.Response.ContentType = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        await ctx.Response.Body.WriteAsync(bytes);
    }
    else
    {
        ctx.Response.StatusCode = 404;
    }
});

app.Run();
