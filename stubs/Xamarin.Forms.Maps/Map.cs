// Stand-in for Xamarin.Forms.Maps (not served by any registry here): the map view that
// XamarinMapExt.MyCustomMap derives from, with the members SocialCam calls.
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create("MapType", typeof(MapType), typeof(Map), MapType.Street);

        public MapType MapType
        {
            get { return (MapType)GetValue(MapTypeProperty); }
            set { SetValue(MapTypeProperty, value); }
        }

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();

        /// <summary>
        /// The region last asked for; the renderer moves its camera there on the "MapMoveToRegion" message.
        /// </summary>
        public MapSpan VisibleRegion { get; internal set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
            MessagingCenter.Send(this, "MapMoveToRegion", mapSpan);
        }
    }
}
