/*
 * Builds the gallery page's whole visual tree in code and binds it to properties and commands on
 * the page's binding context. A four-row main grid stacks, top to bottom: a status strip, an empty
 * top grid, the image area, and a 65-unit row shared by the preview bar and the bottom bar.
 * Visibility and colours change through bindings and data triggers keyed on EnableOverlapMode,
 * LockPreview, IsZoomed and similar flags, so the layout reacts without event code. Small static
 * helpers build the triggers, menu frames, icons and resource images. CreateTap is the one
 * instance helper, because it attaches AnimateClick.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

using SocialCam.Converters;

namespace SocialCam.Views
{
	public partial class GalleryPage : ContentPage
	{
		/// <summary>
		/// These fields are created at the start of InitializeComponent, before any layout code
		/// touches them, so every later step can fill them in.
		/// </summary>
		Image ImgView;
		Grid xGrid, SetProfilePicBtn;
		StackLayout DeleteBtn, ShareBtn, relativeLayout;
		Frame GalleryBtn;

		private void InitializeComponent ()
		{
            ImgView = new Image ();
            xGrid = new Grid ();
            SetProfilePicBtn = new Grid ();
            DeleteBtn = new StackLayout ();
            ShareBtn = new StackLayout ();
            GalleryBtn = new Frame ();
            relativeLayout = new StackLayout ();

			//
		    // Resources - the Converters
		    //
			var boolToInverse = new BoolToInverse ();
		    // The dictionary is replaced rather than added to, so any resources set on the page
		    // before this call are dropped.
		    this.Resources = new ResourceDictionary ();
			this.Resources.Add ("boolToInverse", boolToInverse);
			// OnPlatform picks the value for the running platform: 25 on iOS and Android, 30 on
			// WinPhone.
			this.Resources.Add ("GridHeight", new OnPlatform<double> { iOS = 25, Android = 25, WinPhone = 30 });

            this.BackgroundColor = Color.Black;
			//
		    // Page properties: Specific to each platform
		    //
		    var pageColor = new OnPlatform<Color>();
		    pageColor.Android = Color.Black;
		    pageColor.WinPhone = Color.Black; pageColor.iOS=Color.Black;
			// This assignment overrides the plain Color.Black set above. OnPlatform converts
			// implicitly to the current platform's colour, which is black on all three.
			this.BackgroundColor = pageColor;

			var pagePadding = new OnPlatform<Thickness>();
			pagePadding.Android = new Thickness (0, 0, 0, 0);
			pagePadding.WinPhone = new Thickness (0, 0, 0, 0);
			// The 20-unit top padding on iOS keeps the content below the system status bar.
			pagePadding.iOS = new Thickness (0, 20, 0, 0);
			this.Padding = pagePadding;

			//############################  Main Grid  ##################
			var mainGrid = new Grid ();
		    mainGrid.RowSpacing = 0;
			// Row 0 and row 1 size to their content, row 2 takes all remaining height for the
			// image, and row 3 is fixed at 65 units.
			mainGrid.RowDefinitions.Add (new RowDefinition {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("auto")});
			mainGrid.RowDefinitions.Add (new RowDefinition {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("auto")});
			mainGrid.RowDefinitions.Add (new RowDefinition {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")});
			mainGrid.RowDefinitions.Add (new RowDefinition {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("65")});

			var resetFlagGrid = new Grid ();
		    resetFlagGrid.HeightRequest = 22;
		    // This 22-unit spacer is visible only on iOS. It shares row 0 with the status strip.
		    resetFlagGrid.IsVisible = new OnPlatform<bool>
            {
                iOS = true,
                Android = false,
                WinPhone = false
            };
			mainGrid.Children.Add (resetFlagGrid, 0, 0);

			// Color of the top status bar
			var statusBar = new HeaderGrid ();
		    statusBar.VerticalOptions = LayoutOptions.Start;
		    statusBar.HorizontalOptions = LayoutOptions.FillAndExpand;
		    statusBar.HeightRequest = 22;
		    // A binding with no explicit source resolves against the inherited page binding
		    // context. IsConnected passes through the boolToInverse converter before it sets
		    // visibility.
		    statusBar.SetBinding (IsVisibleProperty, new Binding ("IsConnected", converter: boolToInverse));
			mainGrid.Children.Add (statusBar, 0, 0);

			var topGrid = new Grid ();
			topGrid.VerticalOptions = LayoutOptions.FillAndExpand;
			topGrid.Padding = new Thickness (0);
			mainGrid.Children.Add (topGrid, 0, 1);

			//############################  Image area  ##################
			var imageGrid = new Grid ();
			imageGrid.BackgroundColor = Color.Silver;
			// Silver is the base colour. The paired True and False triggers switch the image
			// background to black in overlap mode and back to silver afterwards.
			imageGrid.Triggers.Add (CreateDataTrigger (typeof (Grid), "EnableOverlapMode", "True",
				new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black }));
			imageGrid.Triggers.Add (CreateDataTrigger (typeof (Grid), "EnableOverlapMode", "False",
				new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Silver }));

			// The zoom container is overlayed over the current image - allows zoom, rotation and gestures
			var zoomContainer = new PinchToZoomContainer ();
            // Binding the command here lets the zoom container trigger MakeDefaultViewCmd. The
            // same command is used by the zoom-fit button below.
            zoomContainer.SetBinding(PinchToZoomContainer.CommandProperty, "MakeDefaultViewCmd");
            // The rotation is bound through the path CurrentSocialImage.Rotatation exactly as
            // written, so the whole container turns with the current image.
            zoomContainer.SetBinding(VisualElement.RotationProperty, "CurrentSocialImage.Rotatation");

            TapGestureRecognizer tapGes = new TapGestureRecognizer();
            // A tap anywhere on the zoomed image runs SetOverlapModeCmd with no command parameter.
            tapGes.SetBinding(TapGestureRecognizer.CommandProperty, "SetOverlapModeCmd");

            zoomContainer.GestureRecognizers.Add(tapGes);
            ImgView.Aspect = Aspect.AspectFit;
            ImgView.SetBinding(Image.SourceProperty, "CurrentImage");
            ImgView.VerticalOptions = LayoutOptions.Center;
            ImgView.HorizontalOptions = LayoutOptions.Center;
            // ImgView is placed inside the container so that pinch, rotation and tap gestures act
            // on the picture itself.
            zoomContainer.Content = ImgView;
			imageGrid.Children.Add (zoomContainer);

			// Sender and receivers of the current picture
			xGrid.Triggers.Add (CreateDataTrigger (typeof (Grid), "EnableOverlapMode", "True",
				new Setter { Property = VisualElement.IsVisibleProperty, Value = false }));

			var infoStack = new StackLayout ();
			// Rebinding the context here makes RecivedByText, TakenBy and Receivers resolve
			// against the current social image object, not the page model.
			infoStack.SetBinding (BindingContextProperty, "CurrentSocialImage");
			infoStack.Orientation = StackOrientation.Vertical;
			infoStack.BackgroundColor = Color.Transparent;
			infoStack.Spacing = 0;

			var infoGrid = new Grid ();
			infoGrid.MinimumHeightRequest = 40;
			// Star widths split the row 3:1. For example, a 400-unit-wide grid gives 300 units to
			// the received-by column and 100 to the taken-by column.
			infoGrid.ColumnDefinitions.Add (new ColumnDefinition {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("75*")});
			infoGrid.ColumnDefinitions.Add (new ColumnDefinition {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("25*")});

			var receivedByStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Start
			};
			var receivedByLabel = new Label { FontSize = 13, TextColor = Color.Yellow };
			receivedByLabel.SetBinding (Label.TextProperty, "RecivedByText");
			receivedByStack.Children.Add (receivedByLabel);
			infoGrid.Children.Add (receivedByStack, 0, 0);

			var takenByLabel = new Label {
				FontSize = 13,
				TextColor = Color.Yellow,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End
			};
			takenByLabel.SetBinding (Label.TextProperty, "TakenBy");
			infoGrid.Children.Add (takenByLabel, 1, 0);
			infoStack.Children.Add (infoGrid);

			// With RecycleElement, cells are reused as rows scroll, so the cells made by the
			// template must take all their content from bindings.
			var receiversList = new ListView (ListViewCachingStrategy.RecycleElement);
			receiversList.SetBinding (ListView.ItemsSourceProperty, "Receivers");
			receiversList.HasUnevenRows = true;
			receiversList.HorizontalOptions = LayoutOptions.Start;
			receiversList.VerticalOptions = LayoutOptions.Start;
			receiversList.BackgroundColor = Color.Transparent;
			receiversList.WidthRequest = 90;
			receiversList.SeparatorVisibility = SeparatorVisibility.None;
			receiversList.SeparatorColor = Color.Transparent;
			// LoadReceiverTemplate is called each time the list needs a new cell.
			receiversList.ItemTemplate = new DataTemplate (LoadReceiverTemplate);
			infoStack.Children.Add (receiversList);

			xGrid.Children.Add (infoStack);
			imageGrid.Children.Add (xGrid);

			// Image menu
			var imageMenuGrid = new Grid ();
			// All the image controls below sit inside this grid, so ShowImageMenu hides or shows
			// them together.
			imageMenuGrid.SetBinding (IsVisibleProperty, "ShowImageMenu");
			imageMenuGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
			imageMenuGrid.VerticalOptions = LayoutOptions.End;
			imageMenuGrid.Padding = new Thickness (0.5);

			var leftArrowFrame = new Frame {
				Padding = new Thickness (15),
				HasShadow = true,
				Opacity = 0.7,
				HorizontalOptions = LayoutOptions.Start,
				HeightRequest = 30,
				WidthRequest = 30,
				BackgroundColor = Color.Gray
			};
			// Both arrows are hidden while LockPreview is true, which blocks left and right
			// navigation in preview mode.
			leftArrowFrame.Triggers.Add (CreateDataTrigger (typeof (Frame), "LockPreview", "True",
				new Setter { Property = VisualElement.IsVisibleProperty, Value = false }));
			// The parameter "Left" tells the shared SwipePicLeftRightCmd which direction to move.
			// Passing true also plays the click animation.
			leftArrowFrame.GestureRecognizers.Add (CreateTap ("SwipePicLeftRightCmd", "Left", true));
			// One arrow image serves both directions. Here it is rotated 180 degrees to point
			// left, and the right arrow uses it unrotated.
			leftArrowFrame.Content = new Image {
				Source = LoadResourceImage ("SocialCam.Images.EnterArrow.png"),
				Rotation = 180,
				Aspect = Aspect.AspectFit,
				HeightRequest = 30,
				WidthRequest = 30
			};
			// imageMenuGrid has a single cell. The arrows align Start and End and the button row
			// aligns Center, so all three overlap the same cell without colliding.
			imageMenuGrid.Children.Add (leftArrowFrame);

			var menuButtons = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End
			};

			var zoomFitFrame = CreateMenuFrame ();
			// The zoom-fit button appears only while IsZoomed is true. Its tap sends "Frame1" to
			// MakeDefaultViewCmd without animation.
			zoomFitFrame.SetBinding (IsVisibleProperty, "IsZoomed");
			zoomFitFrame.GestureRecognizers.Add (CreateTap ("MakeDefaultViewCmd", "Frame1", false));
			var zoomFitStack = new StackLayout ();
			AddIcon (zoomFitStack, "SocialCam.Images.zoomFit.png");
			zoomFitFrame.Content = zoomFitStack;
			menuButtons.Children.Add (zoomFitFrame);
			menuButtons.Children.Add (new Grid { HeightRequest = 5 });

			var overlapButtons = new StackLayout ();
			// Profile, delete and share are grouped so one inverted EnableOverlapMode binding
			// shows or hides them together.
			overlapButtons.SetBinding (IsVisibleProperty, new Binding ("EnableOverlapMode", converter: boolToInverse));
			overlapButtons.Orientation = StackOrientation.Horizontal;
			overlapButtons.VerticalOptions = LayoutOptions.End;

			var profilePicFrame = CreateMenuFrame ();
			profilePicFrame.HeightRequest = 30;
			// SetProfilePicBtn is a field so the grid that hosts the round profile image stays
			// reachable after layout.
			SetProfilePicBtn.HorizontalOptions = LayoutOptions.Center;
			SetProfilePicBtn.VerticalOptions = LayoutOptions.Center;
			var profilePic = new CircleImage {
				HeightRequest = 35,
				WidthRequest = 35,
				Aspect = Aspect.AspectFit
			};
			profilePic.SetBinding (Image.SourceProperty, "MyProfilePic");
			SetProfilePicBtn.Children.Add (profilePic);
			profilePicFrame.Content = SetProfilePicBtn;
			overlapButtons.Children.Add (profilePicFrame);
			overlapButtons.Children.Add (new Grid { HeightRequest = 5 });

			var deleteFrame = CreateMenuFrame ();
			// DeleteBtn and ShareBtn are the field stack layouts themselves. AddIcon sets their
			// orientation and alignment and appends the icon image.
			AddIcon (DeleteBtn, "SocialCam.Images.Delete24.png");
			deleteFrame.Content = DeleteBtn;
			overlapButtons.Children.Add (deleteFrame);
			overlapButtons.Children.Add (new Grid { HeightRequest = 5 });

			var shareFrame = CreateMenuFrame ();
			AddIcon (ShareBtn, "SocialCam.Images.Share24.png");
			shareFrame.Content = ShareBtn;
			overlapButtons.Children.Add (shareFrame);
			overlapButtons.Children.Add (new Grid { HeightRequest = 5 });

			menuButtons.Children.Add (overlapButtons);
			imageMenuGrid.Children.Add (menuButtons);

			var rightArrowFrame = new Frame {
				Padding = new Thickness (15),
				HasShadow = true,
				Opacity = 0.7,
				HorizontalOptions = LayoutOptions.End,
				HeightRequest = 30,
				WidthRequest = 30,
				BackgroundColor = Color.Gray
			};
			rightArrowFrame.Triggers.Add (CreateDataTrigger (typeof (Frame), "LockPreview", "True",
				new Setter { Property = VisualElement.IsVisibleProperty, Value = false }));
			rightArrowFrame.GestureRecognizers.Add (CreateTap ("SwipePicLeftRightCmd", "Right", true));
			rightArrowFrame.Content = new Image {
				Source = LoadResourceImage ("SocialCam.Images.EnterArrow.png"),
				Aspect = Aspect.AspectFit,
				HeightRequest = 30,
				WidthRequest = 30
			};
			imageMenuGrid.Children.Add (rightArrowFrame);

			imageGrid.Children.Add (imageMenuGrid);
			mainGrid.Children.Add (imageGrid, 0, 2);

			//############################  Preview bar  ##################
			var previewBar = new Grid ();
			// The preview bar starts hidden and is shown only while LockPreview is "True". It
			// shares row 3 with the bottom bar, which is added later and so draws above it.
			previewBar.IsVisible = false;
			previewBar.Triggers.Add (CreateDataTrigger (typeof (Grid), "LockPreview", "True",
				new Setter { Property = VisualElement.IsVisibleProperty, Value = true }));

			var previewStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End,
				Padding = new Thickness (0.5)
			};

			var closePreviewFrame = new Frame {
				Padding = new Thickness (2),
				HeightRequest = 35,
				WidthRequest = 35,
				HasShadow = true,
				Opacity = 0.7,
				HorizontalOptions = LayoutOptions.Start,
				BackgroundColor = Color.Gray
			};
			// The back button, delete and share all pass the parameter "ClosePreviewMode", each to
			// its own command.
			closePreviewFrame.GestureRecognizers.Add (CreateTap ("ClosePreviewModeCmd", "ClosePreviewMode", true));
			closePreviewFrame.Content = new Image {
				Source = LoadResourceImage ("SocialCam.Images.BackIcon.png"),
				Aspect = Aspect.AspectFit,
				HeightRequest = 30,
				WidthRequest = 30
			};
			previewStack.Children.Add (closePreviewFrame);
			previewStack.Children.Add (new Grid { WidthRequest = 7 });

			var camPreviewButtons = new StackLayout ();
			// Delete and share in preview are further gated by ShowCamPreviewBtn, while the back
			// button stays visible whenever the bar does.
			camPreviewButtons.SetBinding (IsVisibleProperty, "ShowCamPreviewBtn");
			camPreviewButtons.Orientation = StackOrientation.Horizontal;

			var deletePreviewFrame = CreateMenuFrame ();
			deletePreviewFrame.GestureRecognizers.Add (CreateTap ("DeleteFrmPreviewCmd", "ClosePreviewMode", true));
			var deletePreviewStack = new StackLayout ();
			AddIcon (deletePreviewStack, "SocialCam.Images.Delete24.png");
			deletePreviewFrame.Content = deletePreviewStack;
			camPreviewButtons.Children.Add (deletePreviewFrame);
			camPreviewButtons.Children.Add (new Grid { WidthRequest = 7 });

			var sharePreviewFrame = CreateMenuFrame ();
			sharePreviewFrame.GestureRecognizers.Add (CreateTap ("ShareFrmPreviewCmd", "ClosePreviewMode", true));
			var sharePreviewStack = new StackLayout ();
			AddIcon (sharePreviewStack, "SocialCam.Images.Share24.png");
			sharePreviewFrame.Content = sharePreviewStack;
			camPreviewButtons.Children.Add (sharePreviewFrame);
			camPreviewButtons.Children.Add (new Grid { WidthRequest = 7 });

			previewStack.Children.Add (camPreviewButtons);
			previewBar.Children.Add (previewStack);
			mainGrid.Children.Add (previewBar, 0, 3);

			//############################  Bottom bar  ##################
			var bottomBar = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				BackgroundColor = Color.FromRgb (82, 97, 137),
				Padding = new Thickness (0, 0.8, 0, 0.5)
			};
			// A single trigger carries two setters: in overlap mode the bar is hidden and its
			// background turns black.
			bottomBar.Triggers.Add (CreateDataTrigger (typeof (StackLayout), "EnableOverlapMode", "True",
				new Setter { Property = VisualElement.IsVisibleProperty, Value = false },
				new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black }));

			// The horizontal scroll lets the gallery button plus the thumbnails in relativeLayout
			// grow wider than the screen.
			var bottomScroll = new ScrollView {
				Orientation = ScrollOrientation.Horizontal,
				Padding = new Thickness (0)
			};
			var bottomStack = new StackLayout { Orientation = StackOrientation.Horizontal };

			var galleryBtnGrid = new Grid {
				Padding = new Thickness (1),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 50,
				WidthRequest = 50
			};
			GalleryBtn.HasShadow = true;
			GalleryBtn.BackgroundColor = Color.FromRgb (65, 76, 112);
			GalleryBtn.Padding = new Thickness (0);
			GalleryBtn.Content = new Label {
				Text = "Load Picture",
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 11.5,
				TextColor = Color.White,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			galleryBtnGrid.Children.Add (GalleryBtn);
			bottomStack.Children.Add (galleryBtnGrid);

			// relativeLayout starts empty here and is only given a horizontal orientation.
			relativeLayout.Orientation = StackOrientation.Horizontal;
			bottomStack.Children.Add (relativeLayout);

			bottomScroll.Content = bottomStack;
			bottomBar.Children.Add (bottomScroll);
			mainGrid.Children.Add (bottomBar, 0, 3);

			//############################  Toast message  ##################
			var toastMessage = new MyTostMessage ();
			// The toast gets InfoViewModel as its own context. It is added to row 2 after the
			// image grid, so it draws over the picture.
			toastMessage.SetBinding (BindingContextProperty, "InfoViewModel");
			toastMessage.HorizontalOptions = LayoutOptions.Center;
			toastMessage.VerticalOptions = LayoutOptions.Center;
			mainGrid.Children.Add (toastMessage, 0, 2);

			// Content is assigned last, after the whole tree and its bindings are built.
			Content = mainGrid;
		}

		/// <summary>
		/// The params array allows one trigger to apply several setters at once, as the bottom
		/// bar's trigger does. The value is a string and is compared with the bound property's
		/// value.
		/// </summary>
		static DataTrigger CreateDataTrigger (Type targetType, string path, string value, params Setter[] setters)
		{
			var trigger = new DataTrigger (targetType);
			trigger.Binding = new Binding (path);
			trigger.Value = value;
			foreach (var setter in setters)
				trigger.Setters.Add (setter);
			return trigger;
		}

		/// <summary>
		/// A tap both runs the bound command with its fixed parameter and, when animate is true,
		/// raises AnimateClick through the Tapped event.
		/// </summary>
		TapGestureRecognizer CreateTap (string commandPath, string commandParameter, bool animate)
		{
			var tap = new TapGestureRecognizer ();
			if (animate)
				tap.Tapped += AnimateClick;
			tap.SetBinding (TapGestureRecognizer.CommandProperty, commandPath);
			tap.CommandParameter = commandParameter;
			return tap;
		}

		/// <summary>
		/// Each call returns a new 35×35 semi-transparent grey frame, because a view can have only
		/// one parent and so cannot be shared between buttons.
		/// </summary>
		static Frame CreateMenuFrame ()
		{
			return new Frame {
				HasShadow = true,
				HorizontalOptions = LayoutOptions.Center,
				Padding = new Thickness (1),
				BackgroundColor = Color.Gray,
				HeightRequest = 35,
				WidthRequest = 35,
				Opacity = 0.7
			};
		}

		/// <summary>
		/// This changes the given stack's orientation and alignment as well as appending a 27×27
		/// icon. Calling it twice on the same stack would add two icons.
		/// </summary>
		static void AddIcon (StackLayout stack, string resource)
		{
			stack.Orientation = StackOrientation.Vertical;
			stack.HorizontalOptions = LayoutOptions.Center;
			stack.VerticalOptions = LayoutOptions.Center;
			stack.Children.Add (new Image {
				Source = LoadResourceImage (resource),
				Aspect = Aspect.AspectFit,
				HeightRequest = 27,
				WidthRequest = 27
			});
		}

		static ImageSource LoadResourceImage (string resource)
		{
			// Resource names such as "SocialCam.Images.Delete24.png" are embedded-resource
			// manifest names. The markup extension is called directly with a null service provider
			// instead of from XAML.
			return (ImageSource)new ImageResourceExtension { Source = resource }.ProvideValue (null);
		}
	}
}
