/*
 * Builds the row template for messages received in the chat list. Each item becomes a ViewCell
 * holding a three-column grid: the sender's avatar and name sit on the left, the message bubble
 * sits in the middle, and an optional attached image sits below the bubble. Every visual part is
 * bound by property name to the item (OwnerImageSource, Title2, ShowUserHead, Message,
 * IsMessageLink, CreatedDateStr, ImageUrl, HasImage, Link, OpenLinkCmd, MySelf), so the item type
 * must expose those names. Taps go back into the page's handlers OnRecevierUserTapped,
 * MessageHandlingDialogBox and OpenImage, or into the item's OpenLinkCmd command.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SocialCam.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using XLabs.Forms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
    public partial class ChatPage : ContentPage
    {
        /// <summary>
        /// The list calls the factory lambda each time it creates a cell, so every cell gets its
        /// own controls and gesture recognizers; the binding context is supplied later by the list.
        /// </summary>
        private DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                // The columns are 40, star and 40 wide: avatar, message, and an empty right column
                // that keeps received bubbles off the far edge. Padding (0, 8) adds 8 above and
                // below with no side padding, and the two auto rows hold the bubble (row 0) and
                // the image (row 1).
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
                // The avatar source comes from the item, while the fill, border colour and 1-unit
                // border thickness below are fixed for every cell.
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
                // The sender name comes from the item's Title2 property.
                receiverName.SetBinding(Label.TextProperty, "Title2");

                // This grid declares no rows or columns, so the avatar and the name share one cell
                // and the name label is centred on top of the 40x40 image.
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
                // The avatar header goes in row 0, column 0.
                Grid.SetRow(userHead, 0);
                Grid.SetColumn(userHead, 0);
                // When ShowUserHead is false the header is hidden, but column 0 keeps its absolute
                // 40 width, so the bubbles stay aligned.
                userHead.SetBinding(VisualElement.IsVisibleProperty, "ShowUserHead");

                var userHeadTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // Passes the whole item as the tap parameter.
                userHeadTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "MySelf");
                // The handler receives the whole item through CommandParameter.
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
                            // When the item's IsMessageLink matches "True", the text switches to
                            // the avatar's fill colour; otherwise it stays black.
                            Binding = new Binding("IsMessageLink"),
                            Value = "True",
                            Setters =
                            {
                                new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#f5deb3") }
                            }
                        }
                    }
                };
                // The message body wraps at word boundaries inside the bubble.
                messageText.SetBinding(Label.TextProperty, "Message");

                var createdDate = new Label
                {
                    TextColor = Color.Gray,
                    FontSize = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                // The date is shown as the item's preformatted string; no formatting happens here.
                createdDate.SetBinding(Label.TextProperty, "CreatedDateStr");

                // The padding is left 7, top 5, right 5, bottom 0, so the date label sits right at
                // the bubble's lower edge.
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
                // No row is set, so the bubble takes the default row 0 in the message column.
                Grid.SetColumn(messageFrame, 1);

                // A double tap opens the options dialog. A single tap on the same frame runs the
                // item's OpenLinkCmd instead.
                var messageOptionsTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
                messageOptionsTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "MySelf");
                // The dialog handler receives the item itself through the bound CommandParameter.
                messageOptionsTap.Tapped += MessageHandlingDialogBox;
                messageFrame.GestureRecognizers.Add(messageOptionsTap);

                var openLinkTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // Only the command is bound here; no CommandParameter is set on this recognizer.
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
                // AspectFill crops the picture to fill the fixed 170x170 box.
                attachedImage.SetBinding(Image.SourceProperty, "ImageUrl");

                var openImageTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // The image tap passes the item's Link, not ImageUrl.
                openImageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "Link");
                // OpenImage receives the item's Link through CommandParameter.
                openImageTap.Tapped += OpenImage;
                attachedImage.GestureRecognizers.Add(openImageTap);

                // The frame starts hidden, and the trigger shows it only when HasImage matches
                // "true". Text-only messages therefore show no image area under the bubble.
                var imageFrame = new Frame
                {
                    IsVisible = false,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.Transparent,
                    Triggers =
                    {
                        new DataTrigger(typeof(Frame))
                        {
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
                // The image goes in row 1, column 1, directly beneath the bubble.
                Grid.SetRow(imageFrame, 1);
                Grid.SetColumn(imageFrame, 1);

                // The three children are placed by the row and column values set above.
                layout.Children.Add(userHead);
                layout.Children.Add(messageFrame);
                layout.Children.Add(imageFrame);

                // The grid is wrapped in a horizontal stack aligned to Start, with the same silver
                // background as the avatar header, so each received row hugs the left side.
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
