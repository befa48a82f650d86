/*
 * Runs a map screen that shows the owner's pin, pins for nearby users and short-lived trail dots,
 * and keeps at most one pin selected so the map follows it. Once the map reports ready, the page
 * subscribes to the view model's location, nearby-user, viewer and broadcast events, and the view
 * model's disposal event removes those subscriptions again. Selection goes through TappedUser,
 * which gives the chosen pin the CenterMe delegate, so later position updates of that pin recenter
 * the map. While broadcasting with a viewer present, each owner location change is serialized and
 * sent to the server for the broadcasting group. The zoom and radius sliders write back to the
 * view model.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using XamarinMapExt;
using XamarinMapExt.Models;
using Newtonsoft.Json;
using SocialCam.Helpers;
using System.Collections.Specialized;
using SocialCam.ViewModels;
using SocialCam.Models;
using System.Linq;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        private MainViewModel ViewModel;
        private BackBtnDelegate backBtnDelegate;
        private bool isApperedAlready;
        /// <summary>
        /// True only while zoomMap runs MoveToRegion. CenterMe does nothing while it is set, so
        /// centering requests that arrive mid-zoom are dropped.
        /// </summary>
        private bool isZooming;
        /// <summary>
        /// Sender kept for MakeMeCenter_CallBack, which receives only a location.
        /// </summary>
        private object MakeMeCenterSender;
        /// <summary>
        /// Counts broadcast location changes. Every 100th change calls SendUpdateLocOnMyBroadcast
        /// and resets the count to zero.
        /// </summary>
        private int sendLocCount;

        private Geocoder geoCoder { get; set; }
        private MyCustomPin OwnerPin { get; set; }
        private InfomLocation broadcastObj { get; set; }

        private MapPage()
        {
            InitializeComponent();
            geoCoder = new Geocoder();
            // The owner pin and the broadcast payload are both identified by the owner's
            // FullPhone.
            OwnerPin = new MyCustomPin { Id = MainViewModel.MyInfo.FullPhone, Type = MyPinType.Location, Title = "ME" };
            broadcastObj = new InfomLocation { MyId = MainViewModel.MyInfo.FullPhone };
            MyMap.OnMapReady += MyMap_OnMapReady;
            LocationHolderList.ItemTemplate = new DataTemplate(LoadUserCell);
            if (isApperedAlready)
            {
                MyMap_OnMapReady(isApperedAlready);
            }
        }
        /// <summary>
        /// The private constructor runs first and hooks OnMapReady. The ready handler reads
        /// ViewModel, which is assigned here.
        /// </summary>
        public MapPage(BackBtnDelegate backBtnDelegate) : this()
        {
            ViewModel = MainViewModel.Instance;
            this.backBtnDelegate = backBtnDelegate;
            BindingContext = ViewModel;
            // Lets the view model select a pin through the same path a tap uses.
            ViewModel.MapEntitySelected = TappedUser;
        }

        /// <summary>
        /// Reverses every subscription made by MyMap_OnMapReady and ViewModel_OnBroadcastChanged,
        /// including this handler itself.
        /// </summary>
        void ViewModel_OnDisposed(object sender, EventArgs e)
        {
            isApperedAlready = false;
            MyMap.OnMapReady -= MyMap_OnMapReady;
            MainViewModel.OwnerLocationChanged -= OnMyLocationChanged_UpdateMap;
            MainViewModel.OwnerLocationChanged -= OnMyLocationChanged_BroadcastIt;
            MainViewModel.OnReceivedLocSubscription -= NearByUsers_LocBroadcaster_Mapit;
            ViewModel.NearByUsers.CollectionChanged -= NearByUsers_LocBroadcaster_Mapit;
            ViewModel.OnViewerChanged -= ViewModel_OnViwerChanged;
            ViewModel.OnBroadcastTriggerChanged -= ViewModel_OnBroadcastChanged;
            ViewModel.OnDisposed -= ViewModel_OnDisposed;
        }

        /// <summary>
        /// A false readiness flag is ignored. With no known owner location, a fixed coordinate is
        /// used and the owner pin's title is blanked.
        /// </summary>
        void MyMap_OnMapReady(bool IsMapReady)
        {
            if (!IsMapReady)
            {
                return;
            }
            isApperedAlready = true;
            GpsLocation defaultPos = MainViewModel.MyInfo.MyLocation;
            if (defaultPos == null)
            {
                defaultPos = new GpsLocation { Latitude = 38.914214, Longitude = -94.705809 };
                OwnerPin.Title = "";
            }

            MainViewModel.OwnerLocationChanged += OnMyLocationChanged_UpdateMap;
            MainViewModel.OnReceivedLocSubscription += NearByUsers_LocBroadcaster_Mapit;
            ViewModel.NearByUsers.CollectionChanged += NearByUsers_LocBroadcaster_Mapit;
            ViewModel.OnViewerChanged += ViewModel_OnViwerChanged;
            ViewModel.OnBroadcastTriggerChanged += ViewModel_OnBroadcastChanged;
            ViewModel.OnDisposed += ViewModel_OnDisposed;
            // Applies the current broadcast state at once, so the owner pin type and the broadcast
            // subscription match it before any change event arrives.
            ViewModel_OnBroadcastChanged(ViewModel.IsBroadCasting);
            // The owner pin starts selected: it gets CenterMe and becomes currentPin, so owner
            // location updates recenter the map until another pin is chosen.
            Device.BeginInvokeOnMainThread(() =>
            {
                var defaultRadius = ViewModel.MyRadius;
                OwnerPin.UpdatePostion(defaultPos);
                OwnerPin.Radius = defaultRadius;
                MyMap.CustomPins.Add(OwnerPin);
                OwnerPin.CenterDelegate = CenterMe;
                currentPin = OwnerPin;
                radiusSlider.Value = defaultRadius;
                // The handlers are attached after the initial Value is set, so loading the stored
                // values does not write them back through OnRadiusChanged or OnZoomChanged.
                radiusSlider.ValueChanged += OnRadiusChanged;
                zoomSlider.Value = ViewModel.ZoomLevel;
                zoomSlider.ValueChanged += OnZoomChanged;
                lblSelected.Text = OwnerPin.Title;
                lblGps.Text = String.Format("[{0}]", defaultPos.DateTime.ToLocalTime().ToString("hh:mm:ss tt"));
                // Only the Center of this span is used. zoomMap then sets the visible extent from
                // ZoomLevel, so the 2 km radius has no effect on the view.
                var mapSpan = MapSpan.FromCenterAndRadius(
                                        new Position(defaultPos.Latitude, defaultPos.Longitude), Distance.FromKilometers(2));
                MyMap.MapCenter = mapSpan.Center;
                zoomMap();
            });
        }
        private bool HasViewer { get; set; }
        void ViewModel_OnViwerChanged(bool hasViewer) { HasViewer = hasViewer; }
        private void ViewModel_OnBroadcastChanged(bool IsBroadCasting)
        {
            if (IsBroadCasting)
            {
                MainViewModel.OwnerLocationChanged += OnMyLocationChanged_BroadcastIt;
                OwnerPin.Type = MyPinType.BroadcastLocation;
            }
            else
            {
                MainViewModel.OwnerLocationChanged -= OnMyLocationChanged_BroadcastIt;
                if (OwnerPin.Type != MyPinType.Location)
                {
                    OwnerPin.Type = MyPinType.Location;
                }
            }
        }
        private void zoomMap()
        {
            isZooming = true;
            // Each zoom level halves the span: level 0 gives 360 degrees, and level 10 gives
            // 360/1024 ≈ 0.35 degrees for both latitude and longitude.
            var spanInDegrees = 360.0 / Math.Pow(2D, ViewModel.ZoomLevel);
            MyMap.MoveToRegion(new MapSpan(MyMap.MapCenter, spanInDegrees, spanInDegrees));
            isZooming = false;
        }
        private void OnZoomChanged(object sender, ValueChangedEventArgs e)
        {
            ViewModel.ZoomLevel = e.NewValue;
            zoomLbL.Text = e.NewValue.ToString();
            zoomMap();
        }
        private void OnRadiusChanged(object sender, ValueChangedEventArgs e)
        {
            var NewRadius = e.NewValue;
            // Shows the radius converted from meters to feet, so a value of 100 reads "328.08 ft".
            this.ButtonShowArea.Text = string.Format("{0:0.00} ft", NewRadius * 3.28084);
            OwnerPin.Radius = NewRadius;
            ViewModel.MyRadius = NewRadius;
        }
        /// <summary>
        /// Order matters: an open broadcast popup is closed first, then an active broadcast is
        /// ended, then a dirty state is cleared with a "press again" toast. Returning true consumes
        /// the press. Only the last case calls the delegate and returns false.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            base.OnBackButtonPressed();
            if (ViewModel.BroadcastPopup)
            {
                ViewModel.BroadcastPopup = false;
            }
            else if (ViewModel.IsBroadCasting)
            {
                ViewModel.ExitOnBroadcast();
            }
            else if (ViewModel.IsDirty())
            {
                ViewModel.ClearDirty();
                ViewModel.ToastMessageCommand.Execute("Press back again to exit.");
            }
            else
            {
                backBtnDelegate("MapPage");
                return false;
            }
            return true;
        }

        void OnZoomClicked(object sender, EventArgs e)
        {
            zoomMap();
        }
        void OnShowArea(object sender, EventArgs e)
        {
            OwnerPin.ShowArea = !OwnerPin.ShowArea;
        }
        void OnStreetClicked(object sender, EventArgs e)
        {
            MyMap.MapType = MapType.Street;
        }
        void OnHybridClicked(object sender, EventArgs e)
        {
            MyMap.MapType = MapType.Hybrid;
        }
        void OnSatelliteClicked(object sender, EventArgs e)
        {
            MyMap.MapType = MapType.Satellite;
        }
        void OnNotifyFrmClicked(object sender, EventArgs e)
        {
            DoAnimate(sender as View, 0.7, 100);
        }
        void OnBroacastFrmClicked(object sender, EventArgs e)
        {
            DoAnimate(sender as View);
        }
        async void OnUnsubscribeClicked(object sender, EventArgs e)
        {
            // Re-tapping the current pin with a non-null sender unselects it after the
            // unsubscribe.
            await ViewModel.UnsubscribeThisUser(currentPin.Id);
            TappedUser(sender, new Xamarin.Forms.TappedEventArgs(currentPin));
        }
        void OnGotoChatClicked(object sender, EventArgs e)
        {
            ViewModel.GoToIchatCmd?.Execute(currentPin.Id);
        }
        /// <summary>
        /// Only the first geocoded position is used, and an empty result leaves the map unchanged.
        /// After ConfigureAwait(false) the continuation may run off the UI thread, so the map
        /// update is posted to the main thread.
        /// </summary>
        async void OnGoToClicked(object sender, EventArgs e)
        {
            var address = EntryLocation.Text;
            if (string.IsNullOrWhiteSpace(address))
            {
                return;
            }
            DoAnimate(sender as View);
            var approximateLocations = await geoCoder.GetPositionsForAddressAsync(address).ConfigureAwait(false);
            foreach (var position in approximateLocations)
            {
                var mapSpan = MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(2));
                Device.BeginInvokeOnMainThread(() =>
                {
                    MyMap.MapCenter = mapSpan.Center;
                    zoomMap();
                });
                break;
            }
        }
        void MakeMeCenter(object sender, EventArgs e)
        {
            // The sender is stored because the callback arrives later without it. With the owner
            // pin already selected none is kept, so the pin stays selected and is centered again.
            MakeMeCenterSender = currentPin == OwnerPin ? null : sender;
            DoAnimate(sender as View);
            // When GPS is already in use, the owner pin is selected at once. Otherwise a fix is
            // requested through GetLocationCmd, and selection continues in MakeMeCenter_CallBack.
            if (ViewModel.IsGPSinUse)
            {
                TappedUser(MakeMeCenterSender, new Xamarin.Forms.TappedEventArgs(OwnerPin));
            }
            else
            {
                Action<GpsLocation> callback = MakeMeCenter_CallBack;
                ViewModel.GetLocationCmd.Execute(callback);
            }
        }

        /// <summary>
        /// Stores the new fix in the view model before selecting the owner pin on the main thread.
        /// </summary>
        private void MakeMeCenter_CallBack(GpsLocation loc)
        {
            ViewModel.UpdateLocation(loc);
            Device.BeginInvokeOnMainThread(() =>
            {
                TappedUser(MakeMeCenterSender, new Xamarin.Forms.TappedEventArgs(OwnerPin));
            });
        }

        private MyCustomPin currentPin { get; set; }
        /// <summary>
        /// Expects Xamarin.Forms.TappedEventArgs carrying a MyCustomPin. Any failure along the way,
        /// including a different args type, is caught and shown as a "Failed to navigate." toast.
        /// Choosing a different pin moves CenterDelegate from the old pin to the new one, so only
        /// the selected pin drives centering. For example, with the owner selected, tapping user A
        /// clears the owner's delegate, centers on A and shows A's info.
        /// </summary>
        public void TappedUser(object sender, EventArgs ea)
        {
            MyCustomPin selectedUser = null;
            try
            {
                selectedUser = ((Xamarin.Forms.TappedEventArgs)ea).Parameter as MyCustomPin;
                lblGps.Text = ""; //reset every time it is changed
                lblSelected.Text = "";
                // Tapping the selected pin again unselects it. A null sender skips the unselect,
                // so re-selecting with no sender leaves the pin selected and centers it again.
                if (selectedUser == currentPin) //unselect
                {
                    if (sender != null)
                    {
                        currentPin.DisplayInfoDelegate(false);
                        currentPin.CenterDelegate = null;
                        currentPin = null;
                    }
                    else
                        currentPin?.CenterDelegate?.Invoke(currentPin.Position);
                }
                else
                {
                    if (currentPin != null)
                    {
                        currentPin.CenterDelegate = null;
                    }
                    selectedUser.CenterDelegate = CenterMe;
                    selectedUser.CenterDelegate(selectedUser.Position);
                    currentPin = selectedUser;
                    selectedUser.DisplayInfoDelegate(true);
                }
            }
            catch (Exception)
            {
                ViewModel.DisplayInAppToastMessage("Failed to navigate.", InfoType.info);
            }
            finally
            {
                // The unsubscribe button is hidden when nothing or the owner is selected. Camera
                // pins show only their startup message. Other pins show the title, plus the
                // startup message on a second line when it is not blank.
                if (currentPin == null || currentPin == OwnerPin)
                {
                    FrmUnsubscribe.IsVisible = false;
                }
                else if (currentPin.Type == MyPinType.Camera)
                {
                    FrmUnsubscribe.IsVisible = false;
                    lblSelected.Text = selectedUser.StartupMessage;
                }
                else
                {
                    FrmUnsubscribe.IsVisible = true;
                    lblSelected.Text = String.IsNullOrWhiteSpace(selectedUser.StartupMessage) ?
                        selectedUser.Title : String.Format("{0}{1}{2}", selectedUser.Title, Environment.NewLine, selectedUser.StartupMessage);
                }
            }
        }
        /// <summary>
        /// Speed is treated as meters per second and multiplied by 2.237 to get mph, so 10 shows
        /// "22 mph". A NaN speed omits the speed text. zoomMap then reapplies the span around the
        /// new center.
        /// </summary>
        private void CenterMe(GpsLocation CurrentLocation)
        {
            if (!isZooming)
            {
                MyMap.MapCenter = new Position(CurrentLocation.Latitude, CurrentLocation.Longitude);
                lblGps.Text = String.Format("[{0}]", CurrentLocation.DateTime.ToLocalTime().ToString("hh:mm:ss tt"));
                if (!double.IsNaN(CurrentLocation.Speed))
                {
                    lblGps.Text += String.Format(" {0} mph", (CurrentLocation.Speed * 2.237).ToString("0"));
                }
                zoomMap();
            }
        }

        /// <summary>
        /// The map follows only while the owner pin is selected, because deselection clears its
        /// CenterDelegate.
        /// </summary>
        private void OnMyLocationChanged_UpdateMap(GpsLocation CurrentLocation, MyCustomPin MyPin)
        {
            OwnerPin.UpdatePostion(CurrentLocation);
            OwnerPin.CenterDelegate?.Invoke(CurrentLocation);
        }
        /// <summary>
        /// Location is sent only while someone is viewing, with its time converted to UTC before
        /// serialization. Trail dots and the periodic update count run on every change regardless
        /// of viewers.
        /// </summary>
        private void OnMyLocationChanged_BroadcastIt(GpsLocation MyCurrentLocation, MyCustomPin MyPin)
        {
            if (HasViewer)
            {
                broadcastObj.MyLocation = MyCurrentLocation;
                broadcastObj.MyLocation.DateTime = MyCurrentLocation.DateTime.ToUniversalTime();
                MainViewModel.Client.SendToServer("BroadcastLocation", ViewModel.MyBroadcastingGrpId, JsonConvert.SerializeObject(broadcastObj));
            }
            // Owner trail timings in seconds: large dot after 3, smallest dot after 10, removed
            // after 60.
            MakeAtrails(MyCurrentLocation, 3, 10, 60);
            if (++sendLocCount == 100)
            {
                sendLocCount = 0;
                ViewModel.SendUpdateLocOnMyBroadcast();
            }
        }

        void User_MyLocationChanged(GpsLocation UserCurrentLocation, MyCustomPin MyPin)
        {
            // Other users' trails last longer: large after 2, smallest after 60, removed after
            // 120.
            MakeAtrails(UserCurrentLocation, 2, 60, 120);
            MyPin.UpdatePostion(UserCurrentLocation);
            MyPin.CenterDelegate?.Invoke(UserCurrentLocation);
        }

        /// <summary>
        /// args holds three delays in seconds, for growing, shrinking and removing one trail dot. A
        /// NaN speed or a speed below 0.4 adds no dot. Each timer callback returns false, so it
        /// fires once. All steps run on the main thread, and any exception is swallowed.
        /// </summary>
        private void MakeAtrails(GpsLocation CurrentLocation, params int[] args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (double.IsNaN(CurrentLocation.Speed) || CurrentLocation.Speed < 0.4)
                    {
                        return;
                    }
                    var pin = new MyCustomPin { Id = "R1", Address = "", Title = "", Type = MyPinType.RouteMediumDot };
                    pin.UpdatePostion(CurrentLocation);
                    MyMap.CustomPins.Add(pin);
                    Device.StartTimer(TimeSpan.FromSeconds(args[0]), () =>
                    {
                        try
                        {
                            pin.Type = MyPinType.RouteLargeDot;
                            return false;
                        }
                        catch { return false; }
                    });
                    Device.StartTimer(TimeSpan.FromSeconds(args[1]), () =>
                    {
                        try
                        {
                            pin.Title = ""; pin.Type = MyPinType.RouteSmallestDot;
                            return false;
                        }
                        catch { return false; }
                    });
                    Device.StartTimer(TimeSpan.FromSeconds(args[2]), () =>
                    {
                        try
                        {
                            MyMap.CustomPins.Remove(pin);
                            return false;
                        }
                        catch { return false; }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Serves both the subscription-received event and changes to NearByUsers, keeping
        /// LocationHolderDic and the map pins in step.
        /// </summary>
        void NearByUsers_LocBroadcaster_Mapit(object sender, NotifyCollectionChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        // ToList snapshots the values first, because removing from the dictionary
                        // while enumerating Values would throw. Broadcasting users survive a
                        // Reset.
                        ViewModel.LocationHolderDic.Values.Where(user => !user.IsLocBroadcasting).
                        ToList().ForEach(user =>
                        {
                            ViewModel.LocationHolderDic.Remove(user.Id);
                            if (user.MyPin != null)
                            {
                                MyMap.CustomPins.Remove(user.MyPin);
                                user.MyPin = null;
                            }
                        });
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        // Only the first added item is handled.
                        var user = e.NewItems[0] as MyInfoViewModel;
                        if (user.MyPin == null)
                        {
                            var pinType = user.IsLocBroadcasting ? MyPinType.UserBroadcast : MyPinType.User;
                            ViewModel.LocationHolderDic[user.Id] = user;
                            // The startup message records the time of the user's last known
                            // location.
                            user.MyPin = new MyCustomPin { Id = user.Id, Type = pinType, Title = user.Title, StartupMessage = String.Format("[{0}]", user.MyLocation.DateTime.ToLocalTime().DateTimeString()) };
                            user.MyPin.UpdatePostion(user.MyLocation);
                            MyMap.CustomPins.Add(user.MyPin);
                        }
                        else
                        {
                            user.MyPin.Type = user.IsLocBroadcasting ? MyPinType.UserBroadcast : MyPinType.User;
                            user.MyPin.UpdatePostion(user.MyLocation);
                        }
                        if (user.IsLocBroadcasting)
                        {
                            // Removing before adding keeps at most one subscription when the same
                            // user is added more than once.
                            user.MyLocationChanged -= User_MyLocationChanged;
                            user.MyLocationChanged += User_MyLocationChanged;
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        var user = e.OldItems[0] as MyInfoViewModel;
                        if (!user.IsLocBroadcasting)
                        {
                            user.MyLocationChanged -= User_MyLocationChanged;
                        }
                        // Online or broadcasting users keep their pin, with its type refreshed.
                        // Only users that are neither lose their dictionary entry and pin.
                        if (user.IsOnline || user.IsLocBroadcasting)
                        {
                            user.MyPin.Type = user.IsLocBroadcasting ? MyPinType.UserBroadcast : MyPinType.User;
                        }
                        else
                        {
                            ViewModel.LocationHolderDic.Remove(user.Id);
                            if (user.MyPin != null)
                            {
                                if (user.MyPin != null && currentPin != null && currentPin.Id == user.MyPin.Id)
                                {
                                    // Runs before the pin is removed and passes the event's
                                    // sender. A non-null sender clears the selection, so no stale
                                    // currentPin is left.
                                    TappedUser(sender, new Xamarin.Forms.TappedEventArgs(currentPin));
                                }
                                MyMap.CustomPins.Remove(user.MyPin);
                                user.MyPin = null;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // Raised in finally, so bound lists refresh even when an exception above was
                    // swallowed.
                    ViewModel.RaisePropertyChanged("LocationHolders");
                    ViewModel.RaisePropertyChanged("IsAnyLocationHolders");
                }
            });
        }
    }
}
