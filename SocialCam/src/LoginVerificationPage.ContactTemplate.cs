/*
 * Builds the cell view for one contact: a three-row grid with first name and phone in the top row,
 * email in the second, and a thin separator in the third. Labels are bound to FirstName, Phone and
 * Email on whatever binding context the cell is given.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Net.Http;

namespace SocialCam
{
	public partial class LoginVerificationPage : ContentPage
	{
        /// <summary>
        /// Each call builds a new, separate view tree, so cells never share controls.
        /// </summary>
        private static object LoadUserCellTemplate()
        {
            var layout = new Grid { RowSpacing = 0 };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The two auto rows size to their labels; the fixed one-unit third row keeps the
            // separator a thin line.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });

            // This grid has no row set, so it goes in row 0. It is added before the labels so it
            // draws behind them as a tinted band.
            var headerBackground = new Grid
            {
                BackgroundColor = Color.FromHex("#001A33"),
                Opacity = 0.5
            };
            layout.Children.Add(headerBackground);

            var firstNameLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold
            };
            firstNameLabel.SetBinding(Label.TextProperty, new Binding("FirstName"));
            layout.Children.Add(firstNameLabel);

            // This label shares row 0 with the first name. Start and End alignment push the two
            // labels to opposite edges, and a long phone number is cut off at the end rather than
            // wrapped.
            var phoneLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                LineBreakMode = LineBreakMode.TailTruncation,
                BackgroundColor = Color.Yellow,
                Opacity = 0.7
            };
            phoneLabel.SetBinding(Label.TextProperty, new Binding("Phone"));
            layout.Children.Add(phoneLabel);

            var emailBackground = new Grid
            {
                BackgroundColor = Color.FromHex("#001A33"),
                Opacity = 0.5
            };
            Grid.SetRow(emailBackground, 1);
            layout.Children.Add(emailBackground);

            var emailLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.White,
                FontSize = 12
            };
            Grid.SetRow(emailLabel, 1);
            emailLabel.SetBinding(Label.TextProperty, new Binding("Email"));
            layout.Children.Add(emailLabel);

            var separator = new Grid
            {
                BackgroundColor = Color.Red,
                Opacity = 0.5
            };
            Grid.SetRow(separator, 2);
            layout.Children.Add(separator);

            return new ViewCell { View = layout };
        }
    }
}
