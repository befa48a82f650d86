using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatPage : ContentPage
    {

    }
}
