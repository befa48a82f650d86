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
        private CameraFrame m_eCamFrame;

        public CamView()
        {
            InitializeComponent();
            // These values are set again after InitializeComponent and overwrite the ones assigned
            // there. The resource dictionary is replaced too, so the converter instances used in
            // the layout bindings are not the ones left in Resources.
            this.BackgroundColor = new OnPlatform<Color> { Android = Color.FromRgb(11, 33, 97), WinPhone = Color.FromRgb(11, 33, 97), iOS = Color.FromRgb(65, 76, 112) };
            this.Padding = new OnPlatform<Thickness> { Android = new Thickness(0, 0, 0, 0), WinPhone = new Thickness(0, 0, 0, 0), iOS = new Thickness(0, 20, 0, 0) };
            this.Resources = new ResourceDictionary{{ "ConnToColor",
                    new Converters.StringToColorConverter ()},
                    {"boolToInverse", new Converters.BoolToInverse ()}
                };
        }

        /// <summary>
        /// invalidate the bindings
        /// </summary>
        private void invalidateBindings()
        {
            InfoViewModel.Instance.RefreshBinding();
        }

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
            var nearByLoader = new bp { root = this };
            var nearByTemplate = new DataTemplate(nearByLoader.LoadDataTemplate);
            nearByLoader.parentValues = new object[] { nearByTemplate, nearByList, nearByStack, friendsColumn, gestureGrid, GestFrame1, mainGrid, rootGrid, this };
            nearByList.ItemTemplate = nearByTemplate;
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
            var groupsLoader = new bq { root = this };
            var groupsTemplate = new DataTemplate(groupsLoader.LoadDataTemplate);
            groupsLoader.parentValues = new object[] { groupsTemplate, groupsList, groupsStack, gestureGrid, GestFrame1, mainGrid, rootGrid, this };
            groupsList.ItemTemplate = groupsTemplate;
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
            return (ImageSource)((Xamarin.Forms.Xaml.IMarkupExtension)new ImageResourceExtension { Source = pResource }).ProvideValue(null);
        }

        /// <summary>
        /// white caption below an option icon
        /// </summary>
        private static Label CreateCaption(string pText)
        {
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

        #region Camera Related operations

        /// <summary>
        /// Create a camera frame if DNE
        /// </summary>
        private void createCamdFrame()
        {
            // Converts the display height from pixels to layout units by dividing by the stored
            // density, e.g. 1920 / 3.0 = 640.
            var height = DeviceDisplay.MainDisplayInfo.Height / this.Resources["myDisplayDencity"].ToDouble();
            this.Padding = new Thickness(0, 0, 0, 0);
            this.HeightRequest = height;
            this.BackgroundColor = Color.FromRgb(11, 33, 97);
            m_eCamFrame = new CameraFrame()
            {
                InputTransparent = false,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.Transparent,
                AllowToTakePicture = false,
                CaptureMode = CameraFrame.CaptureModes.Photo,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Position = CameraFrame.CameraPosition.Rear,
                FlashMode = CameraFrame.FlashModes.Off,
                DesiredHeight = Convert.ToInt32(height)
            };
            m_eCamFrame.DesiredHeight = Convert.ToInt32(height);

            m_eCamFrame.BindingContext = InfoViewModel.Instance;
            m_eCamFrame.SetBinding(VisualElement.IsVisibleProperty, "IsCamOnPersist");
            // Inserting at index 0 puts the preview first in the children, so it is drawn beneath
            // every later child.
            relLayout.Children.Insert(0, m_eCamFrame);
            mStack.Layout(new Rectangle(0, 0, mStack.WidthRequest, mStack.HeightRequest));
        }

        #endregion

        #region camera related operations

        /// <summary>
        /// dispose the camera
        /// </summary>
        public async Task DisposeCamera()
        {
            try
            {
                // Clearing the persisted flag first hides every view bound to IsCamOnPersist
                // before the frame is torn down.
                InfoViewModel.Instance.IsCamOnPersist = false;
                if (m_eCamFrame != null)
                {
                    // The camera is detached before the binding context and capture command are
                    // cleared and Dispose is awaited, so nothing can capture during teardown.
                    m_eCamFrame.DetachCamera();
                    m_eCamFrame.BindingContext = null;
                    m_eCamFrame.IsVisible = false;
                    m_eCamFrame.ImageCapturedCommand = null;
                    if (await m_eCamFrame.Dispose())
                        System.Diagnostics.Debug.WriteLine("resources removed SUCCESSFULLY!");
                    else
                        System.Diagnostics.Debug.WriteLine("resources NOT released!");
                    // This only checks whether the frame is still a child of relLayout and logs
                    // the result. It never removes the frame.
                    var lRemoved = relLayout.Children.Where(x => x == m_eCamFrame)
                        .ToList();
                    if (lRemoved.Any())
                        System.Diagnostics.Debug.WriteLine("resources are still referenced!");
                    else
                        System.Diagnostics.Debug.WriteLine("resources NOT referenced!");
                    // Resetting to null lets OnSizeAllocated recreate the frame and makes a
                    // repeated DisposeCamera call do nothing.
                    m_eCamFrame = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception during teardown is swallowed. Execution breaks only when a
                // debugger is attached.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
            }
        }

#endregion

#region override

        /// <summary>
        /// layout children
        /// </summary>
        protected override void OnSizeAllocated(double pWidth, double pHeight)
        {
            base.OnSizeAllocated(pWidth, pHeight);
            // The camera frame is created lazily on the first size allocation. Because
            // DisposeCamera sets the field back to null, the next size allocation builds a new
            // frame.
            if (null == m_eCamFrame)
            {
                createCamdFrame();
                var height = DeviceDisplay.MainDisplayInfo.Height / this.Resources["myDisplayDencity"].ToDouble();
                this.HeightRequest = height;
                rowCam.Height = height;
            }
            if (relLayout == null)
                return;
            var width = pWidth;
            var dispHeight = DeviceDisplay.MainDisplayInfo.Height / this.Resources["myDisplayDencity"].ToDouble();
            // With a positive height the containers animate to their new bounds. Otherwise they
            // are laid out immediately with that height.
            if (dispHeight > 0.0) {
                relLayout.LayoutTo(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
                gridLayout.Layout(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
                mStack.LayoutTo(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
            } else {
                relLayout.Layout(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
                gridLayout.Layout(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
                mStack.Layout(new Xamarin.Forms.Rectangle(0, 0, width, dispHeight));
            }

        }
#endregion
    }
}
