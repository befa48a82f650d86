// The C# form of R for the app's resources (Resources/), as Xamarin keeps it: one table for the app and the
// libraries it holds (the drawables of XamarinMapExtAndroid are in it too), ids in name order within each type.
namespace SocialCam.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int camera = 0x7f020001;
            public const int camerabtn = 0x7f020002;
            public const int camerabtn_shadow = 0x7f020003;
            public const int flash_off = 0x7f020006;
            public const int flash_on = 0x7f020007;
            public const int Flip_camera_shadow = 0x7f020008;
        }

        public partial class Mipmap
        {
            public const int Eye_7_LowStorage = 0x7f030000;
        }

        public partial class Layout
        {
            public const int TakePhotoView = 0x7f040000;
        }

        public partial class Raw
        {
            public const int Photo_Effect = 0x7f050000;
        }

        public partial class Id
        {
            public const int focus = 0x7f060000;
            public const int switchCameraButton = 0x7f060001;
            public const int takePhotoButton = 0x7f060002;
            public const int textureView = 0x7f060003;
            public const int toggleFlashButton = 0x7f060004;
        }
    }
}
