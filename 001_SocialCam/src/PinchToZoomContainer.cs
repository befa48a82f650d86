using System.Windows.Input;
using Xamarin.Forms;

namespace SocialCam
{
    /// <summary>
    /// Holds the picture of the gallery and the preview. SetDefaultViewCmd brings its content back
    /// to its own size and place; the container hands it on through Command (bound one way to the
    /// source), so the view model can reset the view too.
    /// </summary>
    public class PinchToZoomContainer : ContentView
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(PinchToZoomContainer), null, BindingMode.OneWayToSource);

        public PinchToZoomContainer()
        {
            SetDefaultViewCmd = new Command(obj =>
            {
                if (Content == null)
                    return;
                Content.Scale = 1;
                Content.TranslationX = 0;
                Content.TranslationY = 0;
            });
            Command = SetDefaultViewCmd;
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public ICommand SetDefaultViewCmd { get; private set; }
    }
}
