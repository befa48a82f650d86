using System.Timers;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CamView : ContentPage
    {
        /// <summary>
        /// Page shell whose layout comes from compiled XAML; no state or logic of its own.
        /// </summary>
        public CamView()
        {
            // Must run first: builds the XAML tree before any named element can be used.
            InitializeComponent();
        }
    }
}
