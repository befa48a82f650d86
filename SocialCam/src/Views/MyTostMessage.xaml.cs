/*
 * Code-behind that builds a reusable view from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyTostMessage : ContentView
    {
        public MyTostMessage()
        {
            // Creates the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
