/*
 * Wraps one SignalR hub connection and the single hub proxy through which all calls are made. It
 * tracks running and connected flags from the connection's StateChanged event. The constructor
 * builds the connection and proxy. RunAsync adds identity headers and starts the connection. When
 * the state changes to Disconnected, LiveHub_StateChanged clears both flags and calls
 * TryConnecting, which calls RunAsync again after a growing delay, up to MaxTry times; reaching
 * Connected resets the count. The SendToServer overloads invoke named hub methods and swallow
 * exceptions, with the typed ones returning default values.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using Xamarin.Forms;
using System.Threading.Tasks;
using SocialCam.ViewModels;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNet.SignalR.Client.Http;

namespace SocialCam
{
    public class SignalRClient
    {
        private bool isRunning;
        private bool isConnected;
        /// <summary>
        /// Counts reconnection attempts since the last Connected state; TryConnecting compares it
        /// with MaxTry, and both LiveHub_StateChanged and ResetTry set it back to zero.
        /// </summary>
        private int tryCount = 0;
        private int MaxTry = 5;
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }

            private set
            {
                isRunning = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                return isConnected;
            }

            private set
            {
                isConnected = value;
            }
        }

        public string GetConnectionId
        {
            get {
                return _hubConnection.ConnectionId; 
            }
        }

        public HubConnection _hubConnection { get; private set; }
        public IHubProxy SocialCamHub { get; private set; }

        /// <summary>
        /// Builds the connection for baseUrl with full tracing and attaches empty handlers to every
        /// event but StateChanged, which drives the flags and retries. Nothing connects until
        /// RunAsync is called.
        /// </summary>
        public SignalRClient(string baseUrl, string HubProxyName)
        {
            _hubConnection = new HubConnection(baseUrl);
            _hubConnection.TraceLevel = TraceLevels.All;
            _hubConnection.Closed += delegate { };
            _hubConnection.ConnectionSlow += delegate { };
            _hubConnection.Error += delegate(Exception error) { };
            _hubConnection.Received += delegate(string payload) { };
            _hubConnection.Reconnected += delegate { };
            _hubConnection.Reconnecting += delegate { };
            _hubConnection.StateChanged += LiveHub_StateChanged;
            SocialCamHub = _hubConnection.CreateHubProxy(HubProxyName);
        }

        /// <summary>
        /// Delays grow linearly: with MaxTry 5, the attempts wait 250, 500, 750, 1000 and 1250 ms,
        /// and a sixth call before any Connected state does nothing. The IsConnected check after
        /// the wait skips the start if the connection came up meanwhile.
        /// </summary>
        internal async void TryConnecting()
        {
            tryCount++;
            if (tryCount <= MaxTry)
            {
                await Task.Delay(250 * tryCount);
                if (IsConnected)
                    return;
                RunAsync();
                return;
            }
            else{
                return;
            }
        }

		internal void ResetTry() {
			tryCount = 0;
		}

        internal void LiveHub_StateChanged(StateChange change)
        {
            // Any change to Disconnected that is not made inside StopAsync clears both flags and
            // schedules a retry.
            if (change.NewState == ConnectionState.Disconnected)
            {
                IsConnected = false;
                IsRunning = false;
                TryConnecting();
            }
            else if (change.NewState == ConnectionState.Connected)
            {
                IsConnected = true;
                // Resetting here gives a later disconnection the full set of retries.
                tryCount = 0;
            }
        }

        /// <summary>
        /// The headers are read from MainViewModel.MyInfo on each start, so they reflect its values
        /// at that moment. A failed start clears both flags and the exception is discarded.
        /// </summary>
        public async void RunAsync()
        {
            IsRunning = true;
            try
            {
                _hubConnection.Credentials = CredentialCache.DefaultCredentials;
                _hubConnection.Headers["MyNumber1"] = (MainViewModel.MyInfo.FullPhone);
                _hubConnection.Headers["DeviceType"] = (MainViewModel.MyInfo.MyDeviceInfo.GetDeviceTitle);
                await _hubConnection.Start();
            }
            catch (Exception ex)
            {
                IsRunning = false;
                IsConnected = false;
            }
        }

        public void StopAsync()
        {
            try
            {
                IsRunning = false;
                // The handler is detached while stopping so the resulting Disconnected state does
                // not start TryConnecting, then reattached so later drops still retry.
                _hubConnection.StateChanged -= LiveHub_StateChanged;
                _hubConnection.Stop();
                IsConnected = false;
                _hubConnection.StateChanged += LiveHub_StateChanged;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Invoke is not awaited, so only exceptions thrown before the returned task is handed back
        /// are caught here.
        /// </summary>
        internal void SendToServer(string InvokeOn, string jsonToSend)
        {
            try
            {
                SocialCamHub.Invoke(InvokeOn, jsonToSend);
            }
            catch
            { 
            }
        }
        /// <summary>
        /// When the call throws, this returns default(T), which is null for reference types, so
        /// callers cannot tell a failure from a null answer.
        /// </summary>
        internal async Task<T> SendToServer<T>(string InvokeOn, string jsonToSend)
        {
            try
            {
                return await SocialCamHub.Invoke<T>(InvokeOn, jsonToSend);
            }
            catch
            { 
            }
            return default(T);
        }
        /// <summary>
        /// Passes the name from MyMethod.ToString() as the first hub argument, ahead of the JSON.
        /// </summary>
        internal async Task<T> SendToServer<T>(string InvokeOn, InvokMethod MyMethod, string jsonToSend)
        {
            try
            {
                return await SocialCamHub.Invoke<T>(InvokeOn, MyMethod.ToString(), jsonToSend);
            }
            catch
            { }

            return default(T);
        }
        internal void SendToServer(string InvokeOn, string GroupId, string jsonToSend)
        {
            try
            {
                SocialCamHub.Invoke(InvokeOn, GroupId, jsonToSend);
            }
            catch
            { }
        }
        /// <summary>
        /// This is the only overload that reports a failure: ErrorSending, if given, receives the
        /// JSON that could not be sent.
        /// </summary>
        internal async void SendToServer(string InvokeOn, InvokMethod MyMethod, List<string> ToConnIds, string jsonToSend,Action<string> ErrorSending=null)
        {
            try
            {
                await SocialCamHub.Invoke(InvokeOn, MyMethod.ToString(), ToConnIds, jsonToSend);
            }
            catch
            {
                if (ErrorSending != null)
                    ErrorSending(jsonToSend);
            }
        }

        /// <summary>
        /// Calls a hub method that answers with a string (JSON text); null when the call fails.
        /// </summary>
        internal async Task<string> GetFromServer(string InvokeOn, params object[] args)
        {
            try
            {
                return await SocialCamHub.Invoke<string>(InvokeOn, args);
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// Reconnects after a failed send: starts the connection again while it stays down, waiting
        /// 1, 2, 4, 8 and 16 s between the tries.
        /// </summary>
        internal async void Reconnect_ExponentialDelay()
        {
            for (int n = 0; n < MaxTry && !IsConnected; n++)
            {
                if (!IsRunning)
                    RunAsync();
                await Task.Delay(1000 << n);
            }
        }

        /// <summary>
        /// This awaits the invocation, so callers can wait for the call to finish; failures are
        /// still swallowed.
        /// </summary>
        internal async Task SendToServerAsync(string InvokeOn, string jsonToSend)
        {
            try
            {
                await SocialCamHub.Invoke(InvokeOn, jsonToSend);
            }
            catch
            { }
        }
    }
}
