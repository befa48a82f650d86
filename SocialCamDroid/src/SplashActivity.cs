using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace SocialCam.Droid
{
    /// <summary>
    /// The launcher activity: shows the splash (SplashApp) while it starts MainActivity, and leaves
    /// the back stack to it.
    /// </summary>
    [Activity(Label = "Social Cam", MainLauncher = true)]
    public class SplashActivity : FormsApplicationActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Forms.Init(this, bundle);
            LoadApplication(new SplashApp());
            StartActivity(new Intent(this, typeof(MainActivity)));
            Finish();
        }
    }
}
