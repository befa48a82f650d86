/*
 * Builds, in code, a list cell for a receiver entry. The cell is a 25-unit-high grid holding a
 * faint status layer whose color follows the item's IsAcknowledge value, with a bold,
 * tail-truncated name label drawn over it. Tapping the cell runs a command taken from xGrid's
 * binding context and passes the item's ID. A separate helper plays a short pulse animation on any
 * view.
 */
using System;
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SocialCam.Views
{
    using Xamarin.Forms.Xaml;

    public partial class GalleryPage : ContentPage
    {
        #region private instances
		private static object _imagesLock = new object();
        /// <summary>
        /// Scales the view to the given factor over TimeMili milliseconds, then returns it to
        /// normal size in 25 ms. Any exception from either animation is caught and ignored, so this
        /// async void method does not rethrow it.
        /// </summary>
        private async void ScaleButton_Clicked(View view,double scale , uint TimeMili)
        {
            try{
                await view.ScaleTo(scale, TimeMili,Easing.CubicInOut);
                await view.ScaleTo (1 , 25 , Easing.Linear);
            }catch{
            }
        }
        #endregion

        private object LoadReceiverTemplate()
        {
            var cellGrid = new Grid
            {
                ColumnSpacing = 0,
                Padding = new Thickness(0.5),
                HeightRequest = 25
            };

            var tapGesture = new TapGestureRecognizer();
            // The binding source is xGrid rather than the cell, because the cell's own binding
            // context is the list item.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.GoToIchatCmd", source: xGrid));
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("ID"));
            cellGrid.GestureRecognizers.Add(tapGesture);

            // The 0.4 opacity turns the fill into a tint. Green applies when IsAcknowledge matches
            // "True" and yellow when it matches "False"; any other value leaves no background set.
            var statusGrid = new Grid { Opacity = 0.4 };

            var acknowledgedTrigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("IsAcknowledge"),
                Value = "True"
            };
            acknowledgedTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Green });
            statusGrid.Triggers.Add(acknowledgedTrigger);

            var notAcknowledgedTrigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("IsAcknowledge"),
                Value = "False"
            };
            notAcknowledgedTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Yellow });
            statusGrid.Triggers.Add(notAcknowledgedTrigger);

            // The status grid is added first, so the name label drawn after it sits on top in the
            // same single cell.
            cellGrid.Children.Add(statusGrid);

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                FontSize = 15,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            cellGrid.Children.Add(nameLabel);

            return new ViewCell { View = cellGrid };
        }
    }
}
