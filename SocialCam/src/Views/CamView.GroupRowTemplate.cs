/*
 * Builds in code the list cell for one group row of CamView: a 30-unit-high grid with a
 * translucent black backdrop, the bound group name, a second label bound to NameStrike, and a
 * check mark at the right edge. Tapping the row sends the row's ID to the page's EnaDisGroupCmd.
 * The row item's IsEnabled value controls how faded the name is and whether the strike label or
 * the check mark shows.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    public partial class CamView
    {
        private object LoadGroupRowTemplate()
        {
            var groupTap = new TapGestureRecognizer();
            // The source is the element named xCamView, so the command comes from the page's
            // BindingContext rather than from the row item, which is each cell's own context.
            groupTap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.EnaDisGroupCmd", source: this.FindByName<object>("xCamView")));
            // With no source, this binds to the row item, so the command receives the ID of the
            // tapped group.
            groupTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("ID"));

            var root = new Grid
            {
                HeightRequest = 30d,
                Padding = new Thickness(0d, 0d, 0d, 0d),
                BackgroundColor = Color.Transparent,
                RowSpacing = 0d,
                ColumnSpacing = 0d
            };
            root.GestureRecognizers.Add(groupTap);
            // The star column takes the remaining width and the auto column sizes to the check
            // mark.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No column is set here, so this backdrop fills column 0 only.
            root.Children.Add(new Grid
            {
                BackgroundColor = Color.Black,
                Opacity = 0.33
            });

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                FontSize = 13d
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("GroupName"));
            Grid.SetColumn(nameLabel, 0);
            // Both labels span both columns, so they centre across the full row width and not just
            // the star column.
            Grid.SetColumnSpan(nameLabel, 2);

            // The name stays fully opaque when enabled and fades to 0.4 when disabled.
            var enabledTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsEnabled"),
                Value = "True"
            };
            enabledTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            nameLabel.Triggers.Add(enabledTrigger);

            var disabledTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsEnabled"),
                Value = "False"
            };
            disabledTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.4 });
            nameLabel.Triggers.Add(disabledTrigger);

            root.Children.Add(nameLabel);

            var strikeLabel = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                Opacity = 0.6
            };
            strikeLabel.SetBinding(Label.TextProperty, new Binding("NameStrike"));
            Grid.SetColumn(strikeLabel, 0);
            Grid.SetColumnSpan(strikeLabel, 2);

            object inverseConverter;
            // The page's Resources are searched first and the application's Resources second.
            if (Resources == null || !Resources.TryGetValue("boolToInverse", out inverseConverter))
                Application.Current.Resources.TryGetValue("boolToInverse", out inverseConverter);
            // Through the inverting converter, this label shows only when the group is disabled,
            // the opposite of the check grid.
            strikeLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("IsEnabled", converter: (IValueConverter)inverseConverter));

            root.Children.Add(strikeLabel);

            var checkGrid = new Grid();
            Grid.SetColumn(checkGrid, 1);
            checkGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEnabled"));
            checkGrid.BackgroundColor = Color.Black;
            checkGrid.Opacity = 0.79;
            // Only WinPhone gets 8 units of right padding; the other platforms get none.
            checkGrid.Padding = new OnPlatform<Thickness>
            {
                Android = new Thickness(0d),
                WinPhone = new Thickness(0d, 0d, 8d, 0d),
                iOS = new Thickness(0d)
            };

            var checkImage = new Image
            {
                Source = (ImageSource)new ImageResourceExtension
                {
                    // This names an embedded resource in the assembly; ProvideValue is called with
                    // a null service provider.
                    Source = "SocialCam.Images.CheckMark32.png"
                }.ProvideValue(null),
                HeightRequest = 16d,
                WidthRequest = 16d,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            checkGrid.Children.Add(checkImage);

            root.Children.Add(checkGrid);

            return new ViewCell { View = root };
        }
    }
}
