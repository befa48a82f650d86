using System;
using Xamarin.Forms;
using XamarinMapExt.Models;

namespace XamarinMapExt
{
    /// <summary>
    /// Custom pin displayed on the map.
    /// </summary>
    public class MyCustomPin : BindableObject
    {
        #region Private Properties

        private String id;
        private String address;
        private String title;
        private String subtitle;
        private GpsLocation position;
        private MyPinType type;
        /// <summary>
        /// True if you want to show the radius around of the location.
        /// </summary>
        private Boolean showArea;

        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public String Id
        {
            get { return id; }
            set { id = value; this.OnPropertyChanged("Id"); }
        }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public String Address
        {
            get { return address; }
            set { address = value; this.OnPropertyChanged("Address"); }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public String Title
        {
            get { return title; }
            set { title = value; this.OnPropertyChanged("Title"); }
        }

        /// <summary>
        /// Gets or sets the subtitle.
        /// </summary>
        public String Subtitle
        {
            get { return subtitle; }
            set { subtitle = value; this.OnPropertyChanged("Subtitle"); }
        }

        /// <summary>
        /// Gets or sets the startup message.
        /// </summary>
        public String StartupMessage
        {
            // Unlike the other pin properties, this auto-property raises no change notification,
            // so a renderer only sees it when it next reads the pin.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public GpsLocation Position
        {
            get { return position; }
            // The private setter means the position only changes through UpdatePostion, and every
            // change raises "Position" so renderers can move the marker.
            private set { position = value; this.OnPropertyChanged("Position"); }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public MyPinType Type
        {
            get { return type; }
            set { type = value; this.OnPropertyChanged("Type"); }
        }

        /// <summary>
        /// True if you want to show the radius around of the location.
        /// </summary>
        public Boolean ShowArea
        {
            get { return showArea; }
            set { showArea = value; this.OnPropertyChanged("ShowArea"); }
        }

        /// <summary>
        /// Pins start visible; a new pin is drawn unless IsVisible is set to false.
        /// </summary>
        private bool isVisible = true;
        /// <summary>
        /// Gets or sets the isVisible.
        /// </summary>
        public Boolean IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; this.OnPropertyChanged("IsVisible"); }
        }

        /// <summary>
        /// A new pin starts with a radius of 150; it is only shown as an area when ShowArea is
        /// true. Nothing checks for zero or negative values.
        /// </summary>
        private double radius = 150;
        /// <summary>
        /// Gets or sets the radius.
        /// </summary>
        public double Radius
        {
            get { return radius; }
            set { radius = value; this.OnPropertyChanged("Radius"); }
        }

        /// <summary>
        /// Used to update the postion of the marker.
        /// </summary>
        /// <param name="position"></param>
        public void UpdatePostion(GpsLocation position)
        {
            // No comparison with the old value, so the same position passed twice still raises a
            // change notification; null is accepted as it stands.
            this.Position = position;
        }

        /// <summary>
        /// Used by the render to register its center to move the desired vehicle location
        /// </summary>
        public Action<GpsLocation> CenterDelegate { get; set; }

        /// <summary>
        /// Used by the render to show the information of the vehicle location.
        /// </summary>
        public Action<Boolean> DisplayInfoDelegate { get; set; }

        #endregion Public Properties
    }
}
