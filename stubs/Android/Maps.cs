// Stand-in for Google Play services maps (Android.Gms.Maps, Android.Gms.Maps.Model) and Xamarin.Forms.Maps.Android
// (MapRenderer, Xamarin.FormsMaps), which no registry here serves: a map that keeps its camera, markers and circles.
// The renderer base shows Map.Pins as markers, follows Map.MoveToRegion and Map.MapType; FormsMaps.Init fills the
// Geocoder hooks. There is no map service here: an address is the position's coordinates, and an address is found
// when it is written as coordinates.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using AContext = Android.Content.Context;

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapView : Android.Views.View
    {
        internal readonly GoogleMap Map = new GoogleMap();

        public MapView(AContext context) : base(context)
        {
        }

        /// <summary>
        /// Hands the map to the callback on the main looper, once it is ready.
        /// </summary>
        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            Looper.MainLooper.Post(() => callback.OnMapReady(Map));
        }
    }

    public sealed class UiSettings : Java.Lang.Object
    {
        public bool CompassEnabled { get; set; }

        public bool MyLocationButtonEnabled { get; set; }

        public bool MapToolbarEnabled { get; set; }
    }

    public sealed class CameraUpdate : Java.Lang.Object
    {
        internal readonly LatLng Target;
        internal readonly float? Zoom, Bearing;

        internal CameraUpdate(LatLng target, float? zoom, float? bearing = null)
        {
            Target = target;
            Zoom = zoom;
            Bearing = bearing;
        }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate(latLng, null);

        public static CameraUpdate NewCameraPosition(CameraPosition camera) => new CameraUpdate(camera.Target, camera.Zoom, camera.Bearing);
    }

    public sealed class GoogleMap : Java.Lang.Object
    {
        internal const int MapTypeNormal = 1, MapTypeSatellite = 2, MapTypeHybrid = 4;

        public interface ISnapshotReadyCallback
        {
            void OnSnapshotReady(Android.Graphics.Bitmap snapshot);
        }

        public class MyLocationChangeEventArgs : EventArgs
        {
            public Android.Locations.Location Location { get; internal set; }
        }

        internal readonly List<Marker> Markers = new List<Marker>();
        internal readonly List<Circle> Circles = new List<Circle>();

        internal GoogleMap()
        {
        }

        public UiSettings UiSettings { get; } = new UiSettings();

        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);

        internal int MapType = MapTypeNormal;

        public void MoveCamera(CameraUpdate update)
        {
            // Zoom is kept as given, while Google Maps clamps it to the map's minimum and maximum
            // zoom.
            CameraPosition = new CameraPosition(update.Target, update.Zoom ?? CameraPosition.Zoom, update.Bearing ?? CameraPosition.Bearing);
        }

        /// <summary>
        /// This moves the camera at once, while Google Maps animates the move.
        /// </summary>
        public void AnimateCamera(CameraUpdate update) => MoveCamera(update);

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            lock (Markers)
                Markers.Add(marker);
            return marker;
        }

        public Circle AddCircle(CircleOptions options)
        {
            var circle = new Circle(this, options);
            lock (Circles)
                Circles.Add(circle);
            return circle;
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public sealed class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public sealed class CameraPosition : Java.Lang.Object
    {
        internal readonly LatLng Target;
        internal readonly float Zoom;
        public readonly float Bearing;

        internal CameraPosition(LatLng target, float zoom, float bearing = 0)
        {
            Target = target;
            Zoom = zoom;
            Bearing = bearing;
        }

        /// <summary>
        /// A camera position made from another, with a new bearing.
        /// </summary>
        public sealed class Builder : Java.Lang.Object
        {
            readonly CameraPosition camera;
            float bearing;

            public Builder(CameraPosition camera)
            {
                this.camera = camera;
                bearing = camera.Bearing;
            }

            public Builder Bearing(float bearing)
            {
                this.bearing = bearing;
                return this;
            }

            public CameraPosition Build() => new CameraPosition(camera.Target, camera.Zoom, bearing);
        }
    }

    /// <summary>
    /// A marker's icon: a drawable of the app, or the default marker of a hue.
    /// </summary>
    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(object source) : base(source)
        {
        }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromResource(int resourceId) =>
            new BitmapDescriptor(Android.Content.Res.Resources.Find("Drawable", resourceId)?.Name ?? throw new ArgumentException("no drawable " + resourceId));

        public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor("marker hue " + hue.ToString(CultureInfo.InvariantCulture));
    }

    public sealed class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title, Snippet;
        internal bool IsVisible = true;

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetSnippet(string snippet)
        {
            Snippet = snippet;
            return this;
        }

        public MarkerOptions Visible(bool visible)
        {
            IsVisible = visible;
            return this;
        }
    }

    public sealed class Marker : Java.Lang.Object
    {
        readonly GoogleMap map;
        internal BitmapDescriptor Icon;
        internal float AnchorU = 0.5f, AnchorV = 1f;
        internal bool InfoWindowShown;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            this.map = map;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
            Visible = options.IsVisible;
        }

        public LatLng Position { get; set; }

        public string Title { get; set; }

        public string Snippet { get; set; }

        public bool Visible { get; set; }

        public void SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
        }

        public void SetAnchor(float anchorU, float anchorV)
        {
            AnchorU = anchorU;
            AnchorV = anchorV;
        }

        public void ShowInfoWindow()
        {
            InfoWindowShown = true;
        }

        public void HideInfoWindow()
        {
            InfoWindowShown = false;
        }

        public void Remove()
        {
            lock (map.Markers)
                map.Markers.Remove(this);
        }
    }

    public sealed class CircleOptions : Java.Lang.Object
    {
        internal LatLng Center;
        internal double Radius;
        internal float StrokeWidth = 10;
        internal int FillColor;

        public CircleOptions InvokeCenter(LatLng center)
        {
            Center = center;
            return this;
        }

        public CircleOptions InvokeRadius(double radius)
        {
            Radius = radius;
            return this;
        }

        public CircleOptions InvokeStrokeWidth(float width)
        {
            StrokeWidth = width;
            return this;
        }

        public CircleOptions InvokeFillColor(int color)
        {
            FillColor = color;
            return this;
        }
    }

    public sealed class Circle : Java.Lang.Object
    {
        readonly GoogleMap map;
        internal readonly float StrokeWidth;
        internal readonly int FillColor;

        internal Circle(GoogleMap map, CircleOptions options)
        {
            this.map = map;
            Center = options.Center;
            Radius = options.Radius;
            StrokeWidth = options.StrokeWidth;
            FillColor = options.FillColor;
        }

        public LatLng Center { get; set; }

        public double Radius { get; set; }

        public void Remove()
        {
            lock (map.Circles)
                map.Circles.Remove(this);
        }
    }
}

namespace Xamarin.Forms.Maps.Android
{
    /// <summary>
    /// Puts a MapView in the renderer, shows the map's pins as markers and follows MoveToRegion and MapType.
    /// </summary>
    public class MapRenderer : ViewRenderer<Map, MapView>
    {
        readonly Dictionary<Pin, Marker> markers = new Dictionary<Pin, Marker>();

        public MapRenderer()
        {
        }

        /// <summary>
        /// Only pins, MoveToRegion and MapType are followed here. The Xamarin.Forms.Maps renderer
        /// also keeps Map.VisibleRegion up to date, shows the user's location for IsShowingUser,
        /// honours HasZoomEnabled and HasScrollEnabled, and raises a pin's Clicked event.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
                SetNativeControl(new MapView(Context));
            if (e.OldElement != null)
            {
                e.OldElement.Pins.CollectionChanged -= OnPinsChanged;
                e.OldElement.PropertyChanged -= OnMapPropertyChanged;
                MessagingCenter.Unsubscribe<Map, MapSpan>(this, "MapMoveToRegion");
            }
            if (e.NewElement != null)
            {
                e.NewElement.Pins.CollectionChanged += OnPinsChanged;
                e.NewElement.PropertyChanged += OnMapPropertyChanged;
                MessagingCenter.Subscribe<Map, MapSpan>(this, "MapMoveToRegion", (map, span) => MoveToRegion(span), e.NewElement);
                SetMapType();
                foreach (var pin in e.NewElement.Pins)
                    AddMarker(pin);
            }
        }

        void MoveToRegion(MapSpan span)
        {
            // the zoom at which the span's latitude fills the map, 360 degrees at zoom 0
            var zoom = (float)Math.Log(360 / Math.Max(span.LatitudeDegrees, 1e-6), 2);
            // The longitude span is ignored, so a region wide in longitude but narrow in latitude
            // is cut off at the sides. The Forms renderer moves to latitude-longitude bounds that
            // fit both spans.
            Control.Map.MoveCamera(new CameraUpdate(new LatLng(span.Center.Latitude, span.Center.Longitude), zoom));
        }

        void SetMapType()
        {
            Control.Map.MapType = Element.MapType == MapType.Hybrid ? GoogleMap.MapTypeHybrid : Element.MapType == MapType.Satellite ? GoogleMap.MapTypeSatellite : GoogleMap.MapTypeNormal;
        }

        void OnMapPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Map.MapTypeProperty.PropertyName)
                SetMapType();
        }

        void AddMarker(Pin pin)
        {
            // Only the position and label reach the marker, and later changes to the pin are not
            // followed. The Forms renderer also sets the snippet from pin.Address and updates the
            // marker when the pin's properties change.
            markers[pin] = Control.Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude)).SetTitle(pin.Label));
        }

        void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A reset removes every marker and adds none back, so pins still in Map.Pins vanish
            // from the map; the Forms renderer re-adds them.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var marker in markers.Values)
                    marker.Remove();
                markers.Clear();
                return;
            }
            foreach (Pin pin in e.OldItems ?? new Pin[0])
            {
                if (markers.Remove(pin, out var marker))
                    marker.Remove();
            }
            foreach (Pin pin in e.NewItems ?? new Pin[0])
                AddMarker(pin);
        }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        public static void Init(global::Android.App.Activity activity, Bundle bundle)
        {
            Geocoder.GetAddressesForPositionFuncAsync = position =>
                Task.FromResult<IEnumerable<string>>(new[] { position.Latitude.ToString("0.#####", CultureInfo.InvariantCulture) + ", " + position.Longitude.ToString("0.#####", CultureInfo.InvariantCulture) });
            Geocoder.GetPositionsForAddressAsyncFunc = address =>
            {
                var parts = address.Split(',');
                return Task.FromResult<IEnumerable<Position>>(parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
                    ? new[] { new Position(latitude, longitude) }
                    : new Position[0]);
            };
        }
    }
}
