using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SocialCam.ApiHelpers;
using SocialCam.Models;
using SocialCam.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

namespace SocialCam.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatPage : ContentPage
    {
        private HubService hubService;
        private IHubProxy _cuachFace;
        private ObservableCollection<Message> _Collection;
        private ListView widget;
        
        
        /// <summary>
        /// Builds the list view, loads the conversation, subscribes to live messages and then wires
        /// the entry. The list exists before the hub listener starts, so live messages always have
        /// a collection to go into.
        /// </summary>
        public ChatPage(HubService hubService)
        {
            InitializeComponent();
            this.hubService = hubService;
            _cuachFace = hubService.CuachFace;

            widget = new ListView
            {
                ItemTemplate = LoadDataTemplate()
            };

            // Blocks the constructor until the hub returns the current user's conversation, so the
            // list is already filled when the page first shows. If the hub call fails, .Result
            // throws an AggregateException out of the constructor.
            var messages = hubService.CuachFace.Invoke<List<Message>>("SendConversation", new object[] { ApiConfig.User.UserID }).Result;
            _Collection = new ObservableCollection<Message>(messages);
            widget.ItemsSource = _Collection;
            
           // The handler runs on the SignalR receive thread. The add is passed to the main thread
           // because changes to the ObservableCollection redraw the ListView, and UI work must
           // happen there.
           hubService.CuachFace.On<int, string>("newMessage", (ClientID, messageText) =>
           {
               Device.BeginInvokeOnMainThread(() =>
               {
                   // Each live message is built from the raw text and the sender's client id. It
                   // is appended at the end, so the list keeps arrival order.
                   Message msg = Message.ObtenerMensaje(messageText, ClientID);
                   _Collection.Add(msg);
               });
           });

            bottomLayout.Content = widget;

            // Pressing the keyboard's completion key sends the message. There is no separate send
            // button handler here.
            InputEntry.Completed += newTextMessage;
            OnPropertyChanged("SendMessageCommand");
        }

        private void OnRecevierUserTapped(object sender, EventArgs e)
        {
            BindingContext = InputEntry.BindingContext;
            Navigation.PushAsync(new UserProfile());
        }

        public async void newTextMessage(object sender, EventArgs e)
        {
            var message = new JsonMessageObject
            {
                UserIDOrigen = ApiConfig.User.UserID,
                UserIDDestino = ApiConfig.User.RecevierID,
                Message = InputEntry.Text,
                StoryID = ApiConfig.User.StoryId,
                IsMessageLink = false
            };
            // The message object already holds the text, so clearing the entry before the await
            // doesn't change what is sent.
            InputEntry.Text = "";
            await StorysDataService.sendMessage(message);
        }

        /// <summary>
        /// Builds the same payload as newTextMessage, but can be called without event arguments.
        /// </summary>
        public async void SendTextMessage()
        {
            var message = new JsonMessageObject
            {
                UserIDOrigen = ApiConfig.User.UserID,
                UserIDDestino = ApiConfig.User.RecevierID,
                Message = InputEntry.Text,
                StoryID = ApiConfig.User.StoryId,
                IsMessageLink = false
            };
            InputEntry.Text = "";
           await StorysDataService.sendMessage(message);
        }
        
        public void MessageHandlingDialogBox(Object sender, EventArgs e)
        {
            TapGestureRecognizer senderGesture = (TapGestureRecognizer)sender;
            Message msg = (Message)senderGesture.CommandParameter;

                    // The sheet returns the text of the chosen button. Cancelling or dismissing it
                    // gives any other value, and the switch then does nothing.
                    var answer = DisplayActionSheet("Options", "Cancelar", null, "Copiar");
                    answer.ContinueWith(data =>
                    {
                        var result = data.Result;
                        switch(result)
                        {
                            case "Copiar":
                                // The clipboard comes from a platform implementation registered
                                // with DependencyService. It copies the tapped message's Text.
                                var clipboardService = DependencyService.Get<IClipboardService>();
                                clipboardService.SetText(msg.Text);
                                break;
                        }
                    });
        }

        private void OpenImage(Object sender, EventArgs e)
        {
            // Any failure here is swallowed, so a tap on an image with a missing or malformed link
            // does nothing. That includes a null parameter, a failed cast or an invalid URI.
            try
            {
                TapGestureRecognizer s = (TapGestureRecognizer)sender;
                String Link = (String)s.CommandParameter;
                Device.OpenUri(new Uri(Link));

            }
            catch
            {
                return;
            }
        }

        private DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                // Three columns: a 40-unit avatar column, the message in the remaining width, and
                // a 40-unit right gutter. Row 0 holds the avatar and the message, and row 1 holds
                // the attached image under the message.
                var layout = new Grid
                {
                    Padding = new Thickness(0, 8),
                    RowSpacing = 0,
                    ColumnSpacing = 1,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(40, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(40, GridUnitType.Absolute) }
                    },

                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    }
                };

                // Receiver image and name
                var receiverImage = new CircleImage
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                receiverImage.SetBinding(Image.SourceProperty, "OwnerImageSource");
                receiverImage.SetValue(CircleImage.FillColorProperty, Color.FromHex("#f5deb3"));
                receiverImage.SetValue(CircleImage.BorderColorProperty, Color.Yellow);
                receiverImage.SetValue(CircleImage.BorderThicknessProperty, 1);

                var receiverName = new Label
                {
                    FontSize = 10.5d,
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.CharacterWrap,
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                receiverName.SetBinding(Label.TextProperty, "Title2");

                var userHead = new Grid
                {
                    BackgroundColor = Color.Silver,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,

                    Children =
                    {
                        receiverImage,
                        receiverName
                    }
                };
                Grid.SetRow(userHead, 0);
                Grid.SetColumn(userHead, 0);
                // The avatar column keeps its 40 units even when the head is hidden, so message
                // bubbles stay aligned.
                userHead.SetBinding(VisualElement.IsVisibleProperty, "ShowUserHead");

                var userHeadTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // Passes the whole item as the tap parameter. The handler itself reads only
                // InputEntry's binding context.
                userHeadTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "MySelf");
                userHeadTap.Tapped += OnRecevierUserTapped;
                userHead.GestureRecognizers.Add(userHeadTap);

                // Message text and date
                var messageText = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = Color.Black,
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Triggers =
                    {
                        new DataTrigger(typeof(Label))
                        {
                            // Link messages are drawn in the same wheat colour as the avatar fill.
                            // Any other value keeps the text black.
                            Binding = new Binding("IsMessageLink"),
                            Value = "True",
                            Setters =
                            {
                                new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#f5deb3") }
                            }
                        }
                    }
                };
                messageText.SetBinding(Label.TextProperty, "Message");

                var createdDate = new Label
                {
                    TextColor = Color.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                createdDate.SetBinding(Label.TextProperty, "CreatedDateStr");

                var messageFrame = new Frame
                {
                    HasShadow = true,
                    Padding = new Thickness(7, 5, 5, 0),
                    BackgroundColor = Color.White,

                    Content = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.Start,
                        Spacing = 0,

                        Children =
                        {
                            messageText,
                            createdDate
                        }
                    }
                };
                Grid.SetColumn(messageFrame, 1);

                // A double tap opens the copy sheet. A single tap on the same frame runs the
                // item's OpenLinkCmd instead.
                var messageOptionsTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
                messageOptionsTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "MySelf");
                messageOptionsTap.Tapped += MessageHandlingDialogBox;
                messageFrame.GestureRecognizers.Add(messageOptionsTap);

                var openLinkTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                openLinkTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenLinkCmd");
                messageFrame.GestureRecognizers.Add(openLinkTap);

                // Attached image
                var attachedImage = new Image
                {
                    WidthRequest = 170,
                    HeightRequest = 170,
                    Aspect = Aspect.AspectFill,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start
                };
                attachedImage.SetBinding(Image.SourceProperty, "ImageUrl");

                var openImageTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // The image tap passes the item's Link, not ImageUrl. The browser opens whatever
                // Link holds.
                openImageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "Link");
                openImageTap.Tapped += OpenImage;
                attachedImage.GestureRecognizers.Add(openImageTap);

                var imageFrame = new Frame
                {
                    IsVisible = false,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.Transparent,
                    Triggers =
                    {
                        new DataTrigger(typeof(Frame))
                        {
                            // The frame starts hidden and is shown only while HasImage matches the
                            // trigger value. Messages without an image take no space in row 1.
                            Binding = new Binding("HasImage"),
                            Value = "true",
                            Setters =
                            {
                                new Setter { Property = VisualElement.IsVisibleProperty, Value = true }
                            }
                        }
                    },

                    Content = new Grid
                    {
                        HorizontalOptions = LayoutOptions.Start,

                        Children =
                        {
                            attachedImage
                        }
                    }
                };
                // Placed under the message text in the middle column, so the image lines up with
                // the bubble.
                Grid.SetRow(imageFrame, 1);
                Grid.SetColumn(imageFrame, 1);

                layout.Children.Add(userHead);
                layout.Children.Add(messageFrame);
                layout.Children.Add(imageFrame);

                // Every cell wraps the grid in a silver horizontal stack aligned to the start, so
                // all messages sit on the left whoever sent them.
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Start,
                        BackgroundColor = Color.Silver,

                        Children =
                        {
                            layout
                        }
                    }
                };
            });
        }

    }
}
