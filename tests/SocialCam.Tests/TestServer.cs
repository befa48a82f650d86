using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The phones of one test share the machine's two cores; tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SocialCam.Tests
{
    /// <summary>
    /// The hub and image server (stubs/SocialCamServer) on a loopback port for the whole test run. The phones reach it
    /// as the README says, through the setting HTTP_PROXY, which is set before any phone makes a request; a phone
    /// boots once the server answers (the server can't start while this module's initializer runs).
    /// </summary>
    static class TestServer
    {
        public static string Url { get; private set; }

        /// <summary>
        /// The process's proxy to the server, as HTTP_PROXY makes it.
        /// </summary>
        public static IWebProxy Proxy { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("HTTP_PROXY", Url);
            Proxy = HttpClient.DefaultProxy;
            var main = typeof(SocialCamServer.Transport).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", Url, "--Logging:LogLevel:Default=Warning" } })) { IsBackground = true }.Start();
        }

        public static void WaitReady()
        {
            for (int i = 0; i < 200; i++)
                try
                {
                    using (var client = new TcpClient())
                        client.Connect(IPAddress.Loopback, new Uri(Url).Port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
        }
    }
}
