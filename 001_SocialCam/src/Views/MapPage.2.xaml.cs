using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XamarinMapExt;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {

        /// <summary>
        /// XAML-wired handlers like OnGoToClicked must exist, or compiled XAML fails the build.
        /// </summary>
        public MapPage()
        {
            // Named elements such as MyMap and zoomSlider stay null until this call builds the
            // XAML.
            InitializeComponent();
        }

    }
}
