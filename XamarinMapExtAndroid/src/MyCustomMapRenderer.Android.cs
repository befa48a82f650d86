/*
 * Shows a custom Xamarin.Forms map on Android through Google Maps and mirrors the map's collection
 * of custom pins as Google Maps markers, each with an optional area circle. When a new element
 * arrives, the renderer subscribes to its property changes and asks the map view for the
 * GoogleMap. OnMapReady then loads the shared marker bitmaps, centers the camera, subscribes to
 * CustomPins and sets IsReady. Each pin added to CustomPins gets a MyCustomMarker, stored in the
 * static MarkerMapper dictionary keyed by pin, and removals look the marker up there to take it
 * off the map. Each MyCustomMarker listens to its own pin and updates the marker's text, position,
 * icon, visibility and circle to match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using XamarinMapExt.Models;
using Float = System.Single;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Runtime;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using Debug = System.Diagnostics.Debug;
using BitmapDescriptorFactory = Android.Gms.Maps.Model.BitmapDescriptorFactory;
using CameraPosition = Android.Gms.Maps.Model.CameraPosition;
using CameraUpdateFactory = Android.Gms.Maps.CameraUpdateFactory;
using Color = Android.Graphics.Color;
using Exception = System.Exception;
using GoogleMap = Android.Gms.Maps.GoogleMap;
using IOnMapReadyCallback = Android.Gms.Maps.IOnMapReadyCallback;
using LatLng = Android.Gms.Maps.Model.LatLng;
using List = System.Collections.Generic.List<Android.Gms.Maps.Model.LatLng>;
using Math = System.Math;
using MarkerOptions = Android.Gms.Maps.Model.MarkerOptions;
using Point = Android.Graphics.Point;
using Position = Xamarin.Forms.Maps.Position;
using TimeSpan = System.TimeSpan;

[assembly: ExportRenderer(typeof(XamarinMapExt.MyCustomMap), typeof(XamarinMapExt.Android.MyCustomMapRenderer))]

namespace XamarinMapExt.Android
{
	/// <summary>
	/// Converts between the forms-side position types and Google Maps' LatLng, copying latitude and
	/// longitude unchanged.
	/// </summary>
	public static class Extensions
	{
		public static LatLng ToLatLng ( this GpsLocation self )
		{
			return new LatLng ( self.Latitude , self.Longitude );
		}
		public static Position ToPosition ( this LatLng self )
		{
			return new Position ( self.Latitude , self.Longitude );
		}
		public static LatLng ToLatLng( this Position self )
		{
			return new LatLng( self.Latitude , self.Longitude );
		}		
	}

	[PreserveAttribute(AllMembers = true)]
	public class MyCustomMapRenderer : MapRenderer , IOnMapReadyCallback , GoogleMap.ISnapshotReadyCallback
	{
		/// <summary>
		/// Shared icons filled in OnMapReady; SetIcon reads them for route, user and camera pins,
		/// so those icons are only set correctly after the map is ready.
		/// </summary>
		public static BitmapDescriptor LargeDotImg , MediumDotImg , SmallestDotImg;
		public static BitmapDescriptor UserLocImg , CamLocImg;
		/// <summary>
		/// Stays true until the first OnLayout; while it is true, MoveToCenter jumps the camera
		/// instead of animating.
		/// </summary>
		private bool _init = true;
		private GoogleMap _googleMap { get; set; }
		private byte [ ] _snapShot { get; set; }
		/// <summary>
		/// Camera position recorded when the map is ready and replaced each time a heading is
		/// applied.
		/// </summary>
		private CameraPosition camPos;
		
		public static void Init()
		{
			var junk = DateTime.Now;  // kickstart things
		}

		private MyCustomMap FormsMap
		{
			get { return Element as MyCustomMap; }
		}

		protected override void OnLayout ( bool changed , int l , int t , int r , int b )
		{
			base.OnLayout ( changed , l , t , r , b );
			// The first layout tries to center the camera, but MoveToCenter returns early if the
			// GoogleMap has not arrived yet; _init is cleared either way, so later centerings may
			// animate.
			if ( _init )
			{
				MoveToCenter ();
				_init = false;
			}
		}

		protected override void OnElementChanged ( ElementChangedEventArgs<Map> e )
		{
			base.OnElementChanged ( e );
			var mapView = Control;
			if ( mapView == null )
				return;
			// The old element is unhooked only once a GoogleMap was obtained, because
			// FormsMapPropertyChanged is subscribed alongside the map request.
			if ( e.OldElement != null )
			{
				if ( _googleMap != null )
				{
					e.OldElement.PropertyChanged -= FormsMapPropertyChanged;
				}
			}
			if ( e.NewElement != null )
			{
				// The map arrives later through OnMapReady; until then _googleMap is null, and
				// both the property handler and MoveToCenter do nothing.
				mapView.GetMapAsync ( this );
				FormsMap.PropertyChanged += FormsMapPropertyChanged;
			}
		}

		public virtual void OnMapReady ( GoogleMap googleMap )
		{
			// Load bitmaps for map markers
			LargeDotImg = BitmapDescriptorFactory.FromResource ( Resource.Drawable.routeLargeDot );
			MediumDotImg = BitmapDescriptorFactory.FromResource ( Resource.Drawable.routeMediumDot );
			SmallestDotImg = BitmapDescriptorFactory.FromResource ( Resource.Drawable.routeSmallestDot );
			UserLocImg = BitmapDescriptorFactory.FromResource ( Resource.Drawable.userLoc );
			CamLocImg = BitmapDescriptorFactory.FromResource ( Resource.Drawable.camLoc );
			
			// Hook the map
			_googleMap = googleMap;
			_googleMap.UiSettings.CompassEnabled = true;
			_googleMap.UiSettings.MyLocationButtonEnabled = true;
			_googleMap.UiSettings.MapToolbarEnabled = true;			 
			// Centers the camera again now that _googleMap is set, since calls from OnLayout or
			// property changes made before this point had no map to move.
			MoveToCenter ();
			// From here on, this handler creates markers only for pins added to CustomPins after
			// this subscription.
			FormsMap.CustomPins.CollectionChanged += OnCustomPinsCollectionChanged;
			FormsMap.IsReady = true;
			camPos = _googleMap.CameraPosition;
		}

		private void OnUserLocationChange ( object sender , GoogleMap.MyLocationChangeEventArgs e )
		{
			if ( e.Location == null || FormsMap == null ) return;
			var currLoc = new Position ( e.Location.Latitude , e.Location.Longitude );
		}

		/// <summary>
		/// Compresses the snapshot to PNG at quality 100 in memory and keeps the bytes in
		/// _snapShot, replacing any earlier snapshot.
		/// </summary>
		public void OnSnapshotReady(Bitmap snapshot)
		{
			using ( var stream = new System.IO.MemoryStream () )
			{
				snapshot.Compress ( Bitmap.CompressFormat.Png, 100 , stream );
				_snapShot = stream.ToArray (); 
			}
		}

		private void FormsMapPropertyChanged ( object sender , PropertyChangedEventArgs e )
		{
			if ( _googleMap == null )
				return;
			// A MapCenter change recenters the camera, a Heading change rotates it, and any other
			// property is ignored.
			if ( e.PropertyName == MyCustomMap.MapCenterProperty.PropertyName )
			{
				MoveToCenter ();
				return;
			}
			if ( e.PropertyName == MyCustomMap.HeadingProperty.PropertyName )
			{
				Device.BeginInvokeOnMainThread ( () =>
				{
					// The map's camera turns to the heading, keeping where it looks and its zoom.
					camPos = new CameraPosition.Builder ( _googleMap.CameraPosition ).Bearing ( (Float) FormsMap.Heading ).Build ();
					_googleMap.MoveCamera ( CameraUpdateFactory.NewCameraPosition ( camPos ) );
				} );
			}
		}

		/// <summary>
		/// Moves the camera target to MapCenter without changing the zoom. It animates only when
		/// IsRegionChangeAnimated is set and the first layout has passed. Any exception is
		/// swallowed, which leaves the camera where it was.
		/// </summary>
		private void MoveToCenter ()
		{
			if ( _googleMap == null )
				return;
			if ( FormsMap != null )
			{
				try
				{
					var camUpdate = CameraUpdateFactory.NewLatLng ( FormsMap.MapCenter.ToLatLng () );
					if ( FormsMap.IsRegionChangeAnimated && !_init )
						_googleMap.AnimateCamera ( camUpdate );
					else _googleMap.MoveCamera ( camUpdate );
				}
				catch ( Exception )
				{
				}
			}
		}

		/// <summary>
		/// Works like MoveToCenter but targets the given location; it is used when a Location pin
		/// is added.
		/// </summary>
		private void MoveToCenter ( GpsLocation pcenter )
		{
			if ( _googleMap == null )
				return;
			if ( FormsMap != null )
			{
				try
				{
					var camUpdate = CameraUpdateFactory.NewLatLng ( pcenter.ToLatLng () );
					if ( FormsMap.IsRegionChangeAnimated && !_init )
						_googleMap.AnimateCamera ( camUpdate );
					else _googleMap.MoveCamera ( camUpdate );
				}
				catch ( Exception )
				{
				}
			}
		}

		/// <summary>
		/// Keeps MarkerMapper in step with CustomPins. For a Replace of pin A by pin B, B first
		/// gets a marker unless it is already mapped, and A's marker is removed only if A is no
		/// longer in the collection. Because an exception is swallowed for the whole event, a
		/// failure on one pin skips the rest of that event.
		/// </summary>
		private void OnCustomPinsCollectionChanged ( object sender , NotifyCollectionChangedEventArgs e )
		{
			try
			{
				if ( e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace )         // Add, and the new pin of a Replace
				{
					foreach ( MyCustomPin pin in e.NewItems )
					{
						// A pin that is already mapped is skipped, so adding the same pin twice
						// yields one marker.
						if ( MarkerMapper.Bucket.Keys.Contains ( pin ) ) continue;
						var mymarker = new MyCustomMarker ( pin , _googleMap );
						if ( mymarker.AddPin () )
						{
							MarkerMapper.AddMarker ( pin , mymarker );
							// Adding a Location pin also moves the camera to that pin.
							if ( pin.Type == MyPinType.Location )
							{
								MoveToCenter ( pin.Position );
							}
							
						}
					}
				}
				if ( e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace )   // Remove, and the old pin of a Replace
				{
					foreach ( MyCustomPin pin in e.OldItems )
					{
						// A removed pin that is still in the collection, for example one that was
						// present twice, keeps its marker.
						if ( !FormsMap.CustomPins.Contains ( pin ) )
							MarkerMapper.RemoveMarker ( pin );
					}
				}
				else if ( e.Action == NotifyCollectionChangedAction.Reset )   // Reset (Clear), which names no old pins
				{
					// A Reset carries no OldItems, so every mapped pin no longer in CustomPins is
					// removed; ToList copies the keys first because RemoveMarker changes the
					// dictionary during the loop.
					foreach ( var pin in MarkerMapper.Bucket.Keys.Where ( p => !FormsMap.CustomPins.Contains ( p ) ).ToList () )
						MarkerMapper.RemoveMarker ( pin );
				}
			}
			catch ( Exception )
			{
			}
			
		}
	}
}

namespace XamarinMapExt.Android
{
	/// <summary>
	/// Static registry pairing each pin with its marker wrapper, shared by every renderer instance.
	/// </summary>
	public static class MarkerMapper
	{
		/// <summary>
		/// Dictionary.Add throws on a duplicate key, and that exception is swallowed, so the first
		/// marker registered for a pin stays.
		/// </summary>
		public static void AddMarker ( MyCustomPin pin , MyCustomMarker mymarker )
		{
			try
			{
				Bucket.Add ( pin , mymarker );
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// The indexer throws for an unmapped pin, and that exception is swallowed, so removing an
		/// unknown pin does nothing. Otherwise the marker and its circle leave the map before the
		/// entry is dropped.
		/// </summary>
		public static void RemoveMarker ( MyCustomPin pin )
		{
			try
			{
				var mymarker = Bucket[pin];
				if ( mymarker != null )
				{
					mymarker.RemovePin ();
					Bucket.Remove ( pin );
				}
			}
			catch ( Exception )
			{
			}
		}

		public static Dictionary<MyCustomPin , MyCustomMarker> Bucket = new Dictionary<MyCustomPin , MyCustomMarker> ();
	}

	/// <summary>
	/// Wraps one pin's Google Maps marker and optional area circle; AddPin creates them from the
	/// pin, and pin property changes keep them updated.
	/// </summary>
	public class MyCustomMarker
	{
		private MyCustomPin Pin;
		private Marker MyMarker { get; set; }
		private Circle MyCircle { get; set; }
		private GoogleMap GoogleMap { get; set; }

		/// <summary>
		/// Subscribes to the pin and gives it a delegate for showing or hiding the info window; the
		/// marker itself exists only after AddPin.
		/// </summary>
		public MyCustomMarker ( MyCustomPin pin , GoogleMap googleMap )
		{
			Pin = pin;
			GoogleMap = googleMap;
			pin.PropertyChanged += OnPinPropertyChanged;
			pin.DisplayInfoDelegate = DisplayInfo;
		}

		private void DisplayInfo ( bool Show )
		{
			// After RemovePin the pin still holds this delegate, but there is no marker to show.
			if ( MyMarker == null ) return;
			if ( Show )
				MyMarker.ShowInfoWindow ();
			else MyMarker.HideInfoWindow ();
		}

		/// <summary>
		/// Title and snippet are set only when they are not blank. The method returns true on every
		/// path that does not throw.
		/// </summary>
		public bool AddPin ()
		{
			var latLng = new LatLng ( Pin.Position.Latitude , Pin.Position.Longitude );
			MarkerOptions markerOptions = new MarkerOptions();
			markerOptions.SetPosition ( latLng );
			if ( !string.IsNullOrWhiteSpace ( Pin.Title ) )
				markerOptions.SetTitle ( Pin.Title );
			if ( !string.IsNullOrWhiteSpace ( Pin.Subtitle ) )
				markerOptions.SetSnippet ( Pin.Subtitle );
			markerOptions.Visible ( Pin.IsVisible );
			MyMarker = GoogleMap.AddMarker ( markerOptions );
			SetIcon ();
			CreateDeleteCircle ( latLng );
			return true;
		}

		/// <summary>
		/// Unsubscribing stops later pin changes from touching a removed marker; a second call
		/// returns at once because MyMarker is already null.
		/// </summary>
		public void RemovePin ()
		{
			if ( MyMarker == null ) return;
			Pin.PropertyChanged -= OnPinPropertyChanged;
			MyMarker.Remove ();					
			MyMarker = null;
			if ( MyCircle != null )
			{
				MyCircle.Remove ();
				MyCircle = null;
			}
		}

		/// <summary>
		/// Maps each changed pin property to a marker update. Position also moves the circle,
		/// ShowArea adds or removes the circle, and Radius applies only while a circle exists. Any
		/// exception is swallowed.
		/// </summary>
		private void OnPinPropertyChanged ( object sender , PropertyChangedEventArgs e )
		{
			try
			{
				MyCustomPin pin = sender as MyCustomPin;
				if ( pin == null && MyMarker == null ) return;
				var latLng = new LatLng ( pin.Position.Latitude , pin.Position.Longitude );
				switch ( e.PropertyName )
				{
				case "Title":
					MyMarker.Title = pin.Title;
					break;
				case "Subtitle":
					MyMarker.Snippet = pin.Subtitle;
					break;
				case "Position":
					MyMarker.Position = latLng;
					if ( MyCircle != null )
						MyCircle.Center = latLng;
					break;
				case "Type":
					SetIcon ();
					break;
				case "ShowArea":
					CreateDeleteCircle ( latLng );
					break;
				case "IsVisible":
					MyMarker.Visible = pin.IsVisible;
					break;
				case "Radius":
					if ( MyCircle != null )
						MyCircle.Radius = pin.Radius;
					break;
				case "Address":
					break;
				}
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// Each named pin type gets its own icon, anchored at the image center so the image sits
		/// centered on the position.
		/// </summary>
		private void SetIcon ()
		{
			switch ( Pin.Type )
			{
			case MyPinType.Location:
				MyMarker.SetIcon ( BitmapDescriptorFactory.FromResource ( Resource.Drawable.currentLocation ) );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.BroadcastLocation:
				MyMarker.SetIcon ( BitmapDescriptorFactory.FromResource ( Resource.Drawable.broadcastLocation ) );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.User:
				MyMarker.SetIcon ( MyCustomMapRenderer.UserLocImg );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.UserBroadcast:
				MyMarker.SetIcon ( BitmapDescriptorFactory.FromResource ( Resource.Drawable.userBroadcastLoc ));
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.Camera:
				MyMarker.SetIcon ( MyCustomMapRenderer.CamLocImg );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.RouteLargeDot:
				MyMarker.SetIcon ( MyCustomMapRenderer.LargeDotImg );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.RouteMediumDot:
				MyMarker.SetIcon ( MyCustomMapRenderer.MediumDotImg );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			case MyPinType.RouteSmallestDot:
				MyMarker.SetIcon ( MyCustomMapRenderer.SmallestDotImg );
				MyMarker.SetAnchor ( .5f , .5f );
				break;
			default:
				// Google Maps accepts default-marker hues only in [0, 360), so Min caps the value;
				// red has hue 0, so Min(0, 359.99) gives 0.
				var hue = Xamarin.Forms.Color.Red.ToAndroid().GetHue ();
				MyMarker.SetIcon ( BitmapDescriptorFactory.DefaultMarker ( Math.Min ( hue , 359.99f ) ) );
				break;
			}
		}

		/// <summary>
		/// With ShowArea on, a circle is added only if none exists yet; with it off, any existing
		/// circle is removed.
		/// </summary>
		private void CreateDeleteCircle ( LatLng thisLatLng )
		{
			// ShowArea on with a circle already drawn keeps that circle, so none is left behind.
			if ( Pin.ShowArea )
			{
				if ( MyCircle != null ) return;
				var circle = new CircleOptions ();
				circle.InvokeCenter ( thisLatLng );
				circle.InvokeRadius ( Pin.Radius );
				// Stroke width 0 leaves the circle with no outline, only its fill.
				circle.InvokeStrokeWidth ( 0.0f );
				circle.InvokeFillColor ( 2131296326 );
				MyCircle = GoogleMap.AddCircle ( circle );
			}
			else
			{
				if ( MyCircle != null )
				{
					MyCircle.Remove ();
					MyCircle = null;
				}
			}
		}
	}
}
