/*
 * Builds the list cell that shows one of the user's own chat messages, bound to the properties of
 * each message item. A three-column grid puts the text bubble in the middle column and the
 * sender's avatar with name on the right, with an optional attached image in a second row under
 * the bubble. A double tap on the bubble passes the item itself to MessageHandlingDialogBox, a
 * single tap runs the item's OpenLinkCmd, and a tap on the image passes the item's Link to
 * OpenImage.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

namespace SocialCam.Views
{
	public partial class ChatPage : ContentPage
	{
		/// <summary>
		/// Every call builds new views, so no control is shared between cells.
		/// </summary>
		ViewCell LoadOwnMessageTemplate ()
		{
			// Sender avatar and name
			var userHead = new Grid {
				BackgroundColor = Color.Silver,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Start
			};
			Grid.SetColumn (userHead, 2);
			// When ShowUserHead is false the avatar hides, but column 2 keeps its fixed 40 width,
			// so the bubble does not shift.
			userHead.SetBinding (VisualElement.IsVisibleProperty, "ShowUserHead");

			var ownerImage = new CircleImage {
				WidthRequest = 40,
				HeightRequest = 40,
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Start
			};
			ownerImage.SetBinding (Image.SourceProperty, "OwnerImageSource");
			ownerImage.SetValue (CircleImage.FillColorProperty, Color.FromHex ("#F5DAAA"));
			ownerImage.SetValue (CircleImage.BorderColorProperty, Color.Yellow);
			ownerImage.SetValue (CircleImage.BorderThicknessProperty, 1);
			userHead.Children.Add (ownerImage);

			var titleLabel = new Label {
				FontSize = 10.5,
				FontAttributes = FontAttributes.Bold,
				LineBreakMode = LineBreakMode.NoWrap,
				TextColor = Color.Black,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			titleLabel.SetBinding (Label.TextProperty, "Title2");
			// No row or column is set on either child, so the bold name is drawn centred over the
			// circle image in the same cell.
			userHead.Children.Add (titleLabel);

			// Message bubble
			var messageFrame = new Frame {
				HasShadow = true,
				Padding = new Thickness (5, 5, 7, 0),
				BackgroundColor = Color.FromHex ("#526189")
			};
			Grid.SetColumn (messageFrame, 1);

			var optionsTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
			// MySelf is bound as the parameter, so the handler receives the whole message item
			// through the tap event arguments.
			optionsTap.SetBinding (TapGestureRecognizer.CommandParameterProperty, "MySelf");
			optionsTap.Tapped += MessageHandlingDialogBox;
			messageFrame.GestureRecognizers.Add (optionsTap);

			var linkTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			// A single tap runs the command exposed by the bound item, not a page handler.
			linkTap.SetBinding (TapGestureRecognizer.CommandProperty, "OpenLinkCmd");
			messageFrame.GestureRecognizers.Add (linkTap);

			var messageStack = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.End,
				Spacing = 0
			};

			var messageLabel = new Label {
				LineBreakMode = LineBreakMode.WordWrap,
				TextColor = Color.White,
				FontSize = 16,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center
			};
			messageLabel.SetBinding (Label.TextProperty, "Message");
			// Link messages get a lighter text colour while the bound IsMessageLink value matches
			// the trigger value.
			var linkTrigger = new DataTrigger (typeof (Label)) {
				Binding = new Binding ("IsMessageLink"),
				Value = "True"
			};
			linkTrigger.Setters.Add (new Setter { Property = Label.TextColorProperty, Value = Color.FromHex ("#f5deb3") });
			messageLabel.Triggers.Add (linkTrigger);
			messageStack.Children.Add (messageLabel);

			var dateLabel = new Label {
				TextColor = Color.Gray,
				FontSize = 10,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Start
			};
			dateLabel.SetBinding (Label.TextProperty, "CreatedDateStr");
			messageStack.Children.Add (dateLabel);

			messageFrame.Content = messageStack;

			// Attached image
			var imageFrame = new Frame {
				IsVisible = false,
				Padding = new Thickness (0),
				BackgroundColor = Color.Transparent
			};
			// Row 1, column 1 places the image directly under the bubble, in the same column.
			Grid.SetRow (imageFrame, 1);
			Grid.SetColumn (imageFrame, 1);
			var imageTrigger = new DataTrigger (typeof (Frame)) {
				Binding = new Binding ("HasImage"),
				Value = "true"
			};
			imageTrigger.Setters.Add (new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
			imageFrame.Triggers.Add (imageTrigger);

			var imageGrid = new Grid { HorizontalOptions = LayoutOptions.End };

			var messageImage = new Image {
				WidthRequest = 170,
				HeightRequest = 170,
				Aspect = Aspect.AspectFill,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Start
			};
			messageImage.SetBinding (Image.SourceProperty, "ImageUrl");

			var imageTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			// The tap passes Link rather than ImageUrl, so the opened target can differ from the
			// thumbnail shown.
			imageTap.SetBinding (TapGestureRecognizer.CommandParameterProperty, "Link");
			imageTap.Tapped += OpenImage;
			messageImage.GestureRecognizers.Add (imageTap);

			imageGrid.Children.Add (messageImage);
			imageFrame.Content = imageGrid;

			var contentGrid = new Grid {
				Padding = new Thickness (0, 8, 0, 8),
				RowSpacing = 0,
				ColumnSpacing = 1
			};
			// Columns are 40, star and 40; column 0 stays empty as a spacer matching the avatar
			// column, and the middle column takes the rest of the width.
			contentGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (40) });
			contentGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
			contentGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (40) });
			// Both rows size to content, so a hidden image row takes no height.
			contentGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			contentGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			contentGrid.Children.Add (userHead);
			contentGrid.Children.Add (messageFrame);
			contentGrid.Children.Add (imageFrame);

			var rowStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.End
			};
			rowStack.Children.Add (contentGrid);

			var rootGrid = new Grid { BackgroundColor = Color.Silver };
			rootGrid.Children.Add (rowStack);

			return new ViewCell { View = rootGrid };
		}
	}
}
