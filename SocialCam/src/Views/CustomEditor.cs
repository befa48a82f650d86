/*
 * Declares an editor subclass that adds nothing beyond Xamarin.Forms' Editor.
 */
namespace SocialCam.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public class CustomEditor:Xamarin.Forms.Editor
    {
        public CustomEditor():base()
        {
        }
    }
}
