/*
 * Builds one list row for the map's user list: a 35-unit strip with a bold name on the left and a
 * distance on the right. A tap anywhere on the row calls TappedUser. Each row's binding context
 * must expose MyPin, MyName and Distance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using XamarinMapExt;

namespace SocialCam.Views {
    public partial class MapPage : ContentPage {
        private object LoadUserCell () {
            var tapGesture = new TapGestureRecognizer ();
            // TappedUser receives the row's MyPin value as the tap parameter.
            tapGesture.SetBinding (TapGestureRecognizer.CommandParameterProperty, "MyPin");
            tapGesture.Tapped += TappedUser;

            var grid = new Grid {
                RowSpacing = 0,
                ColumnSpacing = 1,
                HeightRequest = 35
            };
            grid.GestureRecognizers.Add (tapGesture);
            grid.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
            // The star column gives the name all the width left over after the fixed 75-unit
            // distance column.
            grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (75) });

            var background = new Grid {
                BackgroundColor = Color.Black,
                Opacity = 0.33
            };
            // The dimming sits on its own child spanning both columns, so the labels added after
            // it draw on top at full opacity.
            Grid.SetColumn (background, 0);
            Grid.SetColumnSpan (background, 2);
            grid.Children.Add (background);

            var nameLabel = new Label ();
            Grid.SetColumn (nameLabel, 0);
            nameLabel.SetBinding (Label.TextProperty, "MyName");
            nameLabel.TextColor = Color.White;
            // A long name stays on one line and is clipped without an ellipsis, unlike the
            // distance.
            nameLabel.LineBreakMode = LineBreakMode.NoWrap;
            nameLabel.FontSize = 13;
            nameLabel.FontAttributes = FontAttributes.Bold;
            nameLabel.VerticalOptions = LayoutOptions.Center;
            grid.Children.Add (nameLabel);

            var distanceLabel = new Label ();
            Grid.SetColumn (distanceLabel, 1);
            distanceLabel.SetBinding (Label.TextProperty, "Distance");
            distanceLabel.FontSize = 12;
            distanceLabel.TextColor = Color.White;
            distanceLabel.LineBreakMode = LineBreakMode.TailTruncation;
            distanceLabel.HorizontalOptions = LayoutOptions.End;
            distanceLabel.VerticalOptions = LayoutOptions.Center;
            grid.Children.Add (distanceLabel);

            return new ViewCell { View = grid };
        }
    }
}
