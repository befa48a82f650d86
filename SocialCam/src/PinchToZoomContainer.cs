using System;
using System.Windows.Input;
using SocialCam.ViewModels;
using Xamarin.Forms;

namespace SocialCam
{
    /// <summary>
    /// Holds the picture of the gallery and the preview. A pinch scales its content up (never below
    /// its own size) and tells the view model whether it is zoomed. SetDefaultViewCmd brings the
    /// content back to its own size and place; the container hands it on through Command (bound one
    /// way to the source), so the view model can reset the view too.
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
                MainViewModel.Instance.ViewZoomed(false);
            });
            Command = SetDefaultViewCmd;
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += (sender, e) =>
            {
                if (Content == null || e.Status != GestureStatus.Running)
                    return;
                Content.Scale = Math.Max(1, Content.Scale * e.Scale);
                MainViewModel.Instance.ViewZoomed(Content.Scale > 1);
            };
            GestureRecognizers.Add(pinch);
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public ICommand SetDefaultViewCmd { get; private set; }
    }
}
