using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace XamarinMapExt
{
    /// <summary>
    /// Type of pin displayed on the map.
    /// </summary>
    public enum MyPinType
    {
        Location,
        BroadcastLocation,
        User,
        UserBroadcast,
        Camera,
        RouteLargeDot,
        RouteMediumDot,
        RouteSmallestDot
    }

    /// <summary>
    /// Needed for the OnMapReady event to give the possibility to do some action when the map is ready to be changed.
    /// </summary>
    public delegate void OnMapReadyHandler(bool IsMapReady);

    /// <summary>
    /// Custom Map
    /// </summary>
    public class MyCustomMap : Map
    {
        #region Bindable Property

        /// <summary>
        /// Indicates to the View the center of the map has changed.
        /// </summary>
        public static readonly BindableProperty MapCenterProperty = BindableProperty.Create("MapCenter", typeof(Position), typeof(MyCustomMap), new Position(), BindingMode.TwoWay);

        /// <summary>
        /// Indicates to the map to animate the region change.
        /// </summary>
        public static readonly BindableProperty IsRegionChangeAnimatedProperty = BindableProperty.Create("IsRegionChangeAnimated", typeof(bool), typeof(MyCustomMap), false);

        /// <summary>
        /// Indicates to the View the heading of the map adjustement has changed; means the camera should be rotated according to this value.
        /// </summary>
        public static readonly BindableProperty HeadingProperty = BindableProperty.Create("Heading", typeof(double), typeof(MyCustomMap), 0.0);

        #endregion Bindable Property

        #region Events

        /// <summary>
        /// Event indicating to the View the map is ready to process
        /// </summary>
        public event OnMapReadyHandler OnMapReady;

        #endregion Events

        #region Private Properties

        /// <summary>
        /// Backing field for IsReady; it is not a bindable property, so bindings receive no change
        /// notification for it.
        /// </summary>
        private bool isReady;

        #endregion Private Properties

        #region Public Property

        /// <summary>
        /// Represents the location on the map.
        /// </summary>
        public Position MapCenter
        {
            // The default is a Position built with its parameterless constructor until a value is
            // set; the property binds two-way, so a renderer writing it back updates the bound
            // source.
            get { return (Position)GetValue(MapCenterProperty); }
            set { SetValue(MapCenterProperty, value); }
        }

        /// <summary>
        /// Enable the animation on the map region change.
        /// </summary>
        public bool IsRegionChangeAnimated
        {
            get { return (bool)GetValue(IsRegionChangeAnimatedProperty); }
            set { SetValue(IsRegionChangeAnimatedProperty, value); }
        }

        /// <summary>
        /// Heading of the map camera.
        /// </summary>
        public double Heading
        {
            // Stored under the bindable property HeadingProperty, whose registered name is
            // "Heading"; bindings and property-changed checks must use that name.
            get { return (double)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the isReady.
        /// </summary>
        public bool IsReady
        {
            get { return isReady; }
            // The event fires on every assignment, including repeated or false values, so handlers
            // must tolerate duplicate notifications; isReady is stored first so a handler reading
            // IsReady sees the new value.
            set { isReady = value; OnMapReady?.Invoke(value); }
        }

        #endregion Public Property

        #region Methods

        /// <summary>
        /// Does nothing beyond reading the clock; callers can invoke it at startup without side
        /// effects.
        /// </summary>
        public static void Init()
        {
            var now = DateTime.Now;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MyCustomMap()
        {
            // Set in the constructor because the bindable default is false; every new map animates
            // region changes unless a caller turns it off.
            IsRegionChangeAnimated = true;
            // CustomPins starts empty, never null, but the setter accepts any replacement,
            // including null, and replacing the collection raises no change notification.
            CustomPins = new ObservableCollection<MyCustomPin>();
        }

        #endregion Methods

        #region Public Properties

        /// <summary>
        /// Gets or sets the custom pins.
        /// </summary>
        /// <value>The custom pins.</value>
        public ObservableCollection<MyCustomPin> CustomPins
        {
            get;
            set;
        }

        #endregion Public Properties
    }
}
