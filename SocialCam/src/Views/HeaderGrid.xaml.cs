/*
 * Wires a single-tap gesture on the header's ConnectLayout so a tap either reloads chat data or
 * reconnects to the server, acting through the shared MainViewModel instance.
 */
using Xamarin.Forms;
using SocialCam.ViewModels;

namespace SocialCam.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class HeaderGrid:ContentView
    {

        public HeaderGrid()
        {
            // InitializeComponent must run first so that ConnectLayout exists before the
            // recognizer is attached to it.
            InitializeComponent();
            var ConnectLayoutClick = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
            // The command parameter is unused; the branch depends only on the view model's
            // ChatLoadFailed flag.
            ConnectLayoutClick.Command = new Command((obj) => {
                // A failed chat load is retried, with the connect after it, instead of only
                // reconnecting.
                if (MainViewModel.Instance.ChatLoadFailed)
                {
                    MainViewModel.Instance.InitializeData(100);
                }
                else
                    MainViewModel.ConnectServer();
                
            });
            
            ConnectLayout.GestureRecognizers.Add(ConnectLayoutClick);
        }
    }
}
