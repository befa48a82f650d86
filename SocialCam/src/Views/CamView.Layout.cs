/*
 * Builds the camera page in code. A root grid layers the camera preview, a three-row main grid,
 * the personalize popup and a toast. The main grid holds the header with option toggles, a gesture
 * area with the nearby-user list, camera message and group list, and a bottom row where the
 * camera-off button and shutter bar swap by IsCamOnPersist. Everything binds by property name to
 * the binding context, and some elements are registered in a NameScope so they can be found by
 * name.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq;
using XLabs.Forms.Controls;

namespace SocialCam.Views
{
    public partial class CamView : ContentPage
    {
        /// <summary>
        /// Built in InitializeComponent and registered under the same names in the page's
        /// NameScope.
        /// </summary>
        private Grid btnPersonalize;
        private GestureFrame GestFrame1;
        private PersonalizeControl PersonalizeCtrl;
        /// <summary>
        /// Returns the page itself, which is registered as "xCamView".
        /// </summary>
        private CamView xCamView => this;

        #region layout

        /// <summary>
        /// build the page layout
        /// </summary>
        private void InitializeComponent()
        {
            var boolToInverse = new Converters.BoolToInverse();
            var barColor = Color.FromRgb(65, 76, 112);
            var wheat = Color.FromRgb(245, 222, 179);

            var nameScope = new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("xCamView", this);

            this.Resources = new ResourceDictionary
            {
                { "ConnToColor", new Converters.StringToColorConverter() },
                { "boolToInverse", boolToInverse }
            };
            this.BackgroundColor = new OnPlatform<Color> { Android = Color.FromRgb(11, 33, 97), WinPhone = Color.FromRgb(11, 33, 97), iOS = barColor };
            this.Padding = new OnPlatform<Thickness> { Android = new Thickness(0), WinPhone = new Thickness(0), iOS = new Thickness(0, 20, 0, 0) };

            var rootGrid = new Grid();

            // camera preview
            var cameraFrame = new CameraFrame
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };
            cameraFrame.SetBinding(VisualElement.IsVisibleProperty, "IsCamOnPersist");
            rootGrid.Children.Add(cameraFrame);

            var mainGrid = new Grid { RowSpacing = 0 };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(102) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // header
            var headerGrid = new Grid { RowSpacing = 0 };
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

            var headerBackground = new Grid
            {
                BackgroundColor = barColor,
                Opacity = new OnPlatform<double> { Android = 1, WinPhone = 0.5, iOS = 1 }
            };
            Grid.SetRow(headerBackground, 0);
            Grid.SetRowSpan(headerBackground, 3);
            headerGrid.Children.Add(headerBackground);

            var connectionHeader = new HeaderGrid
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 22
            };
            Grid.SetRow(connectionHeader, 0);
            connectionHeader.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsConnected", converter: boolToInverse));
            headerGrid.Children.Add(connectionHeader);

            var optionsGrid = new Grid { Padding = new Thickness(1) };
            Grid.SetRow(optionsGrid, 1);
            var optionsStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 0.5, 0, 0.5)
            };

            // personalize
            btnPersonalize = new Grid();
            btnPersonalize.Children.Add(new Image
            {
                Source = GetImage("SocialCam.Images.Personalize.png"),
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            });
            btnPersonalize.Children.Add(CreateCaption("Personalize"));
            ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("btnPersonalize", btnPersonalize);
            optionsStack.Children.Add(CreateOptionFrame(LayoutOptions.End, btnPersonalize));

            // preview
            var previewGrid = new Grid { HeightRequest = 40 };
            var previewSwitch = new Switch { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Center };
            previewSwitch.SetBinding(Switch.IsToggledProperty, "ShowPreviewPersist");
            previewGrid.Children.Add(previewSwitch);
            previewGrid.Children.Add(CreateCaption(" Preview "));
            optionsStack.Children.Add(CreateOptionFrame(LayoutOptions.Start, previewGrid));

            // remote control
            var remoteGrid = new Grid();
            var remoteTap = new TapGestureRecognizer { CommandParameter = "RemotePara" };
            remoteTap.SetBinding(TapGestureRecognizer.CommandProperty, "MyRemoteControlCmd");
            remoteGrid.GestureRecognizers.Add(remoteTap);
            var remoteImage = new Image
            {
                Source = GetImage("SocialCam.Images.RemoteOff.png"),
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            };
            var remoteOnTrigger = new DataTrigger(typeof(Image))
            {
                Binding = new Binding("IsRemoteControlOn"),
                Value = "True"
            };
            remoteOnTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = GetImage("SocialCam.Images.RemoteOn.png") });
            remoteImage.Triggers.Add(remoteOnTrigger);
            remoteGrid.Children.Add(remoteImage);
            var remoteTimer = CreateCaption(null);
            remoteTimer.SetBinding(Label.TextProperty, "RemoteTimerTxt");
            remoteGrid.Children.Add(remoteTimer);
            optionsStack.Children.Add(CreateOptionFrame(LayoutOptions.Center, remoteGrid));

            // near by
            var nearByGrid = new Grid { HeightRequest = 40 };
            nearByGrid.SetBinding(VisualElement.IsVisibleProperty, "AppLocPer");
            var nearBySwitch = new Switch { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Center };
            nearBySwitch.SetBinding(Switch.IsToggledProperty, "AllowedNearBy");
            nearByGrid.Children.Add(nearBySwitch);
            nearByGrid.Children.Add(CreateCaption("  Near By"));
            var nearByFrame = CreateOptionFrame(LayoutOptions.Start, nearByGrid);
            nearByFrame.SetBinding(VisualElement.IsVisibleProperty, "DeviceLocPer");
            optionsStack.Children.Add(nearByFrame);

            optionsGrid.Children.Add(optionsStack);
            headerGrid.Children.Add(optionsGrid);

            // friends / groups captions
            var friendsGrid = new Grid();
            Grid.SetRow(friendsGrid, 2);
            friendsGrid.SetBinding(VisualElement.IsVisibleProperty, "ShowFriendList");
            var friendLabel = new Label
            {
                TextColor = wheat,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            friendLabel.SetBinding(Label.TextProperty, "FriendLabel");
            friendsGrid.Children.Add(friendLabel);
            friendsGrid.Children.Add(new Label
            {
                Text = "Group(s)",
                TextColor = wheat,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            });
            headerGrid.Children.Add(friendsGrid);

            mainGrid.Children.Add(headerGrid);

            // gesture area
            GestFrame1 = new GestureFrame { BackgroundColor = Color.Transparent };
            Grid.SetRow(GestFrame1, 1);
            ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("GestFrame1", GestFrame1);
            var gestureGrid = new Grid { BackgroundColor = Color.Transparent };
            gestureGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
            gestureGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gestureGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            var friendsColumn = new Grid();
            Grid.SetColumn(friendsColumn, 0);
            var friendCaptionGrid = new Grid { Padding = new Thickness(-45, 150, 0, 0) };
            friendCaptionGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowFriendList", converter: boolToInverse));
            var friendCaption = new Label
            {
                TextColor = wheat,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Rotation = 270
            };
            friendCaption.SetBinding(Label.TextProperty, "FriendLabel");
            friendCaptionGrid.Children.Add(friendCaption);
            friendsColumn.Children.Add(friendCaptionGrid);

            var nearByStack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.StartAndExpand };
            nearByStack.SetBinding(VisualElement.IsVisibleProperty, "ShowFriendList");
            var nearByList = CreateTransparentList(LayoutOptions.Start);
            nearByList.SetBinding(ListView.ItemsSourceProperty, "NearByUsers");
            nearByList.ItemTemplate = new DataTemplate(LoadFriendRowTemplate);
            nearByStack.Children.Add(nearByList);
            friendsColumn.Children.Add(nearByStack);
            gestureGrid.Children.Add(friendsColumn);

            var messageGrid = new Grid
            {
                Padding = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(messageGrid, 1);
            var camMessage = new Label
            {
                FontSize = 13,
                TextColor = wheat,
                HorizontalTextAlignment = TextAlignment.Center
            };
            camMessage.SetBinding(Label.TextProperty, "CamMessage");
            messageGrid.Children.Add(camMessage);
            gestureGrid.Children.Add(messageGrid);

            var groupsStack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.StartAndExpand };
            Grid.SetColumn(groupsStack, 2);
            groupsStack.SetBinding(VisualElement.IsVisibleProperty, "ShowFriendList");
            var groupsList = CreateTransparentList(LayoutOptions.End);
            groupsList.SetBinding(ListView.ItemsSourceProperty, "SocialGroups");
            groupsList.ItemTemplate = new DataTemplate(LoadGroupRowTemplate);
            groupsStack.Children.Add(groupsList);
            gestureGrid.Children.Add(groupsStack);

            GestFrame1.Content = gestureGrid;
            mainGrid.Children.Add(GestFrame1);

            // camera off bar
            var camOffFrame = new Frame
            {
                HasShadow = true,
                Padding = new Thickness(1.5),
                BackgroundColor = barColor
            };
            Grid.SetRow(camOffFrame, 2);
            camOffFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCamOnPersist", converter: boolToInverse));
            var camOffGrid = new Grid();
            var camOnImage = new Image
            {
                Source = GetImage("SocialCam.Images.CamOn.png"),
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            };
            var camOffTap = new TapGestureRecognizer { CommandParameter = "CamOff" };
            camOffTap.SetBinding(TapGestureRecognizer.CommandProperty, "CamOffCmd");
            camOnImage.GestureRecognizers.Add(camOffTap);
            camOffGrid.Children.Add(camOnImage);
            var cameraCaption = CreateCaption(null);
            cameraCaption.HorizontalTextAlignment = TextAlignment.Center;
            cameraCaption.VerticalTextAlignment = TextAlignment.End;
            cameraCaption.SetBinding(Label.TextProperty, "LblCamera");
            camOffGrid.Children.Add(cameraCaption);
            camOffFrame.Content = camOffGrid;
            mainGrid.Children.Add(camOffFrame);

            // camera bar
            var cameraBarRow = new Grid();
            Grid.SetRow(cameraBarRow, 2);
            cameraBarRow.SetBinding(VisualElement.IsVisibleProperty, "IsCamOnPersist");
            var cameraBar = new Grid();
            cameraBar.SetBinding(VisualElement.IsVisibleProperty, "ShowCameraBar");

            var shutterGrid = new Grid { HorizontalOptions = LayoutOptions.Center };
            shutterGrid.Children.Add(new Image
            {
                Source = GetImage("SocialCam.Images.camlogoBorder160.png"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            });
            var shutterButton = new Button
            {
                HeightRequest = 160,
                WidthRequest = 120,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            shutterButton.SetBinding(Button.CommandProperty, "TakePictureCommand");
            shutterGrid.Children.Add(shutterButton);
            cameraBar.Children.Add(shutterGrid);

            var switchCamGrid = new Grid
            {
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End
            };
            switchCamGrid.SetBinding(VisualElement.IsVisibleProperty, "HaveMultipleCams");
            switchCamGrid.Children.Add(new Image
            {
                Source = GetImage("SocialCam.Images.camRot.png"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromRgb(82, 97, 137),
                Opacity = 0.7
            });
            var switchCamButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            switchCamButton.SetBinding(Button.CommandProperty, "SwitchCameraUWP");
            switchCamGrid.Children.Add(switchCamButton);
            cameraBar.Children.Add(switchCamGrid);

            cameraBarRow.Children.Add(cameraBar);
            mainGrid.Children.Add(cameraBarRow);

            rootGrid.Children.Add(mainGrid);

            // popups
            PersonalizeCtrl = new PersonalizeControl();
            ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("PersonalizeCtrl", PersonalizeCtrl);
            PersonalizeCtrl.SetBinding(VisualElement.IsVisibleProperty, "IsCamPopup");
            rootGrid.Children.Add(PersonalizeCtrl);

            var toastMessage = new MyTostMessage
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            toastMessage.SetBinding(BindableObject.BindingContextProperty, "InfoViewModel");
            rootGrid.Children.Add(toastMessage);

            this.Content = rootGrid;
        }

        /// <summary>
        /// load an embedded image
        /// </summary>
        private static ImageSource GetImage(string pResource)
        {
            // Uses the markup extension outside XAML by passing no service provider.
            return (ImageSource)new ImageResourceExtension { Source = pResource }.ProvideValue(null);
        }

        /// <summary>
        /// white caption below an option icon
        /// </summary>
        private static Label CreateCaption(string pText)
        {
            // Anchored to the bottom of its cell so it sits under the icon that shares the grid.
            // Null text is used for captions that are bound afterwards.
            return new Label
            {
                Text = pText,
                TextColor = Color.White,
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 10.5,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End
            };
        }

        /// <summary>
        /// transparent frame holding an option
        /// </summary>
        private static Frame CreateOptionFrame(LayoutOptions pHorizontal, View pContent)
        {
            // Placement comes from the caller; the frame stays transparent apart from its shadow.
            return new Frame
            {
                HasShadow = true,
                Padding = new Thickness(1.5),
                HorizontalOptions = pHorizontal,
                BackgroundColor = Color.Transparent,
                Content = pContent
            };
        }

        /// <summary>
        /// transparent list without separators
        /// </summary>
        private static ListView CreateTransparentList(LayoutOptions pHorizontal)
        {
            // RecycleElement reuses cells while scrolling, so templates must fully rebind from
            // their item.
            return new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HasUnevenRows = true,
                HorizontalOptions = pHorizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Color.Transparent
            };
        }

        #endregion
    }
}
