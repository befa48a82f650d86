/*
 * Builds, in code, the list cell for one friend: a tappable row with a name label and an image.
 * The row's opacity, checkmark and struck-name label follow the item's IsEnabled, and the image
 * shows only while IsRemoteControlOn is true. Taps on the row send the item's Id, and taps on the
 * image send its MyConnectionId, to commands on xCamView's BindingContext. Two helpers load
 * embedded images and look up resources on the page, then on the application.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
	public partial class CamView : ContentPage
	{
		/// <summary>
		/// Builds the cell shown for each member of the friends list.
		/// </summary>
		private object LoadFriendRowTemplate ()
		{
			ViewCell cell = new ViewCell();

			StackLayout sl = new StackLayout();

			Grid aPadre = new Grid(){ 
				RowSpacing = 0, ColumnSpacing = 1,
				MinimumHeightRequest = 30.0};

			// The paired triggers fade a disabled friend to 0.40 opacity and restore full opacity
			// once it is enabled again.
			aPadre.Triggers.Add(new DataTrigger(typeof(Grid))
			{
				Binding = new Binding("IsEnabled"),
				Value = "True",
				Setters = {
					new Setter { Property = Grid.OpacityProperty, Value = 1.0 }
				}
			});		
			aPadre.Triggers.Add(new DataTrigger(typeof(Grid))
			{
				Binding = new Binding("IsEnabled"),
				Value = "False",
				Setters = {
					new Setter { Property = Grid.OpacityProperty, Value = 0.40 }
				}
			});		

			TapGestureRecognizer aTap = new TapGestureRecognizer();
			// The source xCamView makes the path resolve against the page's view model rather than
			// the row's item, while the parameter still comes from the item, so the command learns
			// which friend was tapped.
			aTap.SetBinding (TapGestureRecognizer.CommandProperty,
				new Binding ("BindingContext.EnaDisFriendsCmd", source: xCamView));
			aTap.SetBinding (TapGestureRecognizer.CommandParameterProperty,
				new Binding ("Id"));
			aPadre.GestureRecognizers.Add (aTap);

			//column 1
			aPadre.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength (1, GridUnitType.Star)
				});
			//second column
			aPadre.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});

			// This is a semi-transparent black backdrop spanning both columns; it is added first
			// so later children draw over it.
			Grid aRegionButton = new Grid()
			{
				BackgroundColor = Color.Black,
				Opacity = 0.33
			};

			aRegionButton.SetValue (Grid.ColumnProperty, 0);
			aRegionButton.SetValue (Grid.ColumnSpanProperty, 2);
			aPadre.Children.Add (aRegionButton);

			Grid aPadre2 = new Grid ();

			// Placed in the star column, this grid gets whatever width the auto-sized image column
			// leaves.
			aPadre2.SetValue (Grid.ColumnProperty, 0);
			aPadre2.SetValue (Grid.ColumnSpacingProperty, 0.0);
			aPadre2.ColumnDefinitions.Add (new ColumnDefinition
				{
					Width = GridLength.Auto
				});
			aPadre2.ColumnDefinitions.Add (new ColumnDefinition
				{
					Width = GridLength.Auto
				});

			Image aRegionCheckmarkImg = new Image()
			{
				Source = GetImageResource("SocialCam.Images.CheckMark32.png"),
				HeightRequest = 16.0, WidthRequest = 16.0,
				VerticalOptions= LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start
			};
			aRegionCheckmarkImg.SetValue (Grid.ColumnProperty, 0);
			aRegionCheckmarkImg.SetBinding (Image.IsVisibleProperty, new Binding ("IsEnabled"));

			aPadre2.Children.Add (aRegionCheckmarkImg);

			Grid aPadre3 = new Grid ();
			// Both labels share this grid's single cell; their opposite IsVisible bindings keep
			// only one of them showing.
			aPadre3.SetValue (Grid.ColumnProperty, 1);

			Label aName = new Label()
			{
				TextColor = Color.White,
				LineBreakMode = LineBreakMode.NoWrap,
				FontAttributes = FontAttributes.Bold,
				VerticalOptions = LayoutOptions.Center
			};
			aName.SetBinding (Label.TextProperty, new Binding ("MyName"));
			aPadre3.Children.Add (aName);

			Label aLabel = new Label()
			{
				TextColor = Color.White,
				LineBreakMode = LineBreakMode.NoWrap,
				VerticalOptions = LayoutOptions.Center
			};
			aLabel.SetBinding (Label.TextProperty, new Binding ("NameStrike"));
			// The boolToInverse converter makes NameStrike appear only for disabled friends, the
			// reverse of the checkmark.
			aLabel.SetBinding (Label.IsVisibleProperty,
				new Binding ("IsEnabled", converter: (IValueConverter)FindResource ("boolToInverse")));

			aPadre3.Children.Add (aLabel);

			aPadre2.Children.Add (aPadre3);
			aPadre.Children.Add (aPadre2);

			//Help Image
			Image aHelpImage = new Image()
			{
				Source = GetImageResource("SocialCam.Images.camlogoBorder160.png"),
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 50.0,
				WidthRequest = 50.0,
				Margin=new Thickness(2.0)
			};
			aHelpImage.SetValue (Grid.ColumnProperty, 1);
			// The image and its tap are available only while IsRemoteControlOn is true.
			aHelpImage.SetBinding (Image.IsVisibleProperty, new Binding ("IsRemoteControlOn"));

			TapGestureRecognizer sDisconnectTap = new TapGestureRecognizer();
			sDisconnectTap.SetBinding (TapGestureRecognizer.CommandProperty,
				new Binding ("BindingContext.MyFriendRemoteCmd", source: xCamView));
			sDisconnectTap.SetBinding (TapGestureRecognizer.CommandParameterProperty,
				new Binding ("MyConnectionId"));

			aHelpImage.GestureRecognizers.Add (sDisconnectTap);
			aPadre.Children.Add (aHelpImage);
			sl.Children.Add(aPadre);

			cell.View = sl;
			return cell;
		}

		private static ImageSource GetImageResource (string pSource)
		{
			// The string is a manifest resource name inside the SocialCam assembly.
			return (ImageSource)new ImageResourceExtension { Source = pSource }.ProvideValue (null);
		}

		private object FindResource (string pKey)
		{
			object aValue;
			// The page is checked before the application, so a page key hides an application key
			// with the same name; null comes back if neither has it.
			if (Resources != null && Resources.TryGetValue (pKey, out aValue))
				return aValue;
			if (Application.Current != null && Application.Current.Resources != null
				&& Application.Current.Resources.TryGetValue (pKey, out aValue))
				return aValue;
			return null;
		}
	}
}
