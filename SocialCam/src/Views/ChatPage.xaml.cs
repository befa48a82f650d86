/*
 * Drives a chat screen: it wires the message list's templates, the message entry, the emoji strip,
 * the gallery strip and the popups to the shared MainViewModel singleton, then reacts to its
 * events. Selecting a chat moves this page's subscription to that chat's Activities, so each added
 * activity scrolls the list to the end. Text typed in the entry resizes it, and on UWP an Enter
 * keystroke sends the message. Back presses close the topmost overlay first and only hand control
 * to the delegate when none is open. Gallery thumbnails are mirrored from ViewModel.SocialImages
 * as that collection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Specialized;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SocialCam.ViewModels;
using SocialCam.Models;

namespace SocialCam.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class ChatPage : ContentPage
	{
		MainViewModel ViewModel{ get; set; }
		BackBtnDelegate backBtnDelegate;
		public TapGestureRecognizer PopupVisiSwitch { get; set; }
		/// <summary>
		/// Message last tapped in the list; the copy and delete options of the dialog act on it.
		/// </summary>
		IMessageItem selectedMsgItem=null;
		IChat selectedChat=null;
		/// <summary>
		/// Set while a scroll is pending so that calls arriving during the delay are dropped,
		/// turning a burst of additions into one scroll.
		/// </summary>
		bool isScrollCalled = false;
		public ChatPage (BackBtnDelegate backBtnDelegate):this()
		{
			this.backBtnDelegate = backBtnDelegate;
			BindingContext = ViewModel;
		}

		bool EnableTouch = true;
		/// <summary>
		/// Length at which a one-line message grows the entry to a second row; the constructor
		/// raises it to 100 on Windows and UWP.
		/// </summary>
		readonly int WordsPerLine=40;
		private bool IsMsgKeyboardFocused
		{
			get;
			set;
		}
		string emoji = "👋|👍|ℒ◉ℒ|☺️️|😮|😅|💗|😠|😢|🙂|😤|😥|😆|😜|😋|😎|💖|🖒|🖓|◉‿◉|🖕|(✿◠‿◠)|👌|(❛‿❛✿)|";

		ChatPage()
		{
			ViewModel = MainViewModel.Instance;
			InitializeComponent ();
			// Each message kind (sent, received, info, delivered) gets its own template through
			// the selector.
			ActivityViewList.ItemTemplate = new PersonDataTemplateSelector {
				SentTemplate = new DataTemplate (LoadOwnMessageTemplate),
				ReceiveTemplate = LoadDataTemplate (),
				InfoMessageTemplate = new DataTemplate (new HighlightedMessageTemplate { root = this }.LoadDataTemplate),
				DeliveredTemplate = new DataTemplate (new GrayMessageTemplate { root = this }.LoadDataTemplate)
			};
			ViewModel.SocialImages.CollectionChanged += SocialImages_CollectionChanged;
			ViewModel.NewGroup = new GroupViewModel(DisplayType.Regular)
			{
				Message = "Give a unique group name and pass key to enter in the group."
			};

			//Commands
			PopupVisiSwitch = new TapGestureRecognizer 
			{ 
				NumberOfTapsRequired = 1,
				Command = new Command (async (obj) => 
				{
					// When the popup is about to open, the blind grid is closed first.
					if (ViewModel.IsChatPopup==false)
						ViewModel.CloseBlindGrid ();
					// The control is faded back to full opacity before toggling, in case it was
					// left partly faded.
					if (ChatManagementCtrl.Opacity !=1)
						await ChatManagementCtrl.FadeTo (1) ;

					ViewModel.IsChatPopup = !ViewModel.IsChatPopup;
                })
			};
			this.btnPersonalize.GestureRecognizers.Add(PopupVisiSwitch);
			ChatManagementCtrl.AddCloseSwitch (PopupVisiSwitch);
			
			if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == "UWP")
			{
				WordsPerLine = 100;
				this.SizeChanged += ChatPage_SizeChanged;
				ViewModel.OnSelectedIChatChanged += Instance_OnSelectedIChatChanged_UWP_Only;
				typeMsgEntry.TextChanged += TypeMsgEntry_TextChanged_UWPonly;
			} else {
				//This one bit is for IOS and Android both
				typeMsgEntry.Focused += TypeMsgEntry_Focused;
				// The same handler serves both events; on Unfocused, e.IsFocused is false, which
				// resets the keyboard state.
				typeMsgEntry.Unfocused += TypeMsgEntry_Focused;
				typeMsgEntry.TextChanged += TypeMsgEntry_TextChanged_for_IOS_Android;
			}

			this.sendBtn.GestureRecognizers.Add(new TapGestureRecognizer {
				NumberOfTapsRequired = 1,
				Command = new Command ((obj) => {
					DoAnimate (sendBtn);
					ViewModel.SendMessageCmd.Execute (null);
				})
			});
			typeMsgEntry.TextChanged += TypeMsgEntry_TextChanged_SendTyping;
			ViewModel.OnSelectedIChatChanged  += Instance_OnSelectedIChatChanged;

			foreach (var item in emoji.Split('|')) {
				var lbl = new Label { Text = item, FontSize = 30, TextColor=Color.Lime };
				lbl.GestureRecognizers.Add(new TapGestureRecognizer {
					NumberOfTapsRequired = 1,
					Command = new Command ((obj) => AppendEmojiFunction(lbl, EventArgs.Empty), (obj) => {
						return this.EnableTouch;
					})
				});
				emojiStack.Children.Add (lbl);
			}
			this.selectedEntityGrid.BindingContextChanged += SelectedEntityGrid_BindingContextChanged;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
		}

		private void DoAnimate(Xamarin.Forms.View view, double scale=0.9, uint TimeMili=125)
		{
            Device.BeginInvokeOnMainThread(async () =>
            {
            });
		}

		private void Instance_OnSelectedIChatChanged_UWP_Only(IChat newobj, IChat Old)
		{
			// On UWP the groups list follows the page width only while no chat is open; opening a
			// chat detaches that handler.
			if (newobj == null) {
				this.SizeChanged += ChatPage_SizeChanged;
			} else {
				this.SizeChanged -= ChatPage_SizeChanged;
			}
		}

		private void Instance_OnSelectedIChatChanged (IChat newobj, IChat Old)
		{
			// The handler is moved from the old chat's Activities to the new one's, so only the
			// open chat's additions trigger scrolling.
			if (Old != null) { Old.Activities.CollectionChanged -= Activities_CollectionChanged; }
			this.selectedChat = newobj;
			if (newobj != null)
			{
				newobj.Activities.CollectionChanged += Activities_CollectionChanged;
			}
			if (dialogBoxGrid.IsVisible) {
				dialogBoxGrid.IsVisible = false;
			}
		}

		private void SelectedEntityGrid_BindingContextChanged(object sender, EventArgs e)
		{
			if (selectedChat != null)
			{
				// With a chat open the groups list shrinks to a 61-wide strip; with none it takes
				// the full page width.
				AllGroupsAndUsersGrid.WidthRequest = 61;
				ScrollToLast();
			}
			else
				AllGroupsAndUsersGrid.WidthRequest = base.Width;
		}

		void Activities_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action) {
			case NotifyCollectionChangedAction.Add:
				ScrollToLast();
				break;
			}
		}

        async void ScrollToLast(int delay=100)
        {
			if (!isScrollCalled)
			{
                isScrollCalled = true;
				await Task.Delay(delay);
                try
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						// Scrolls to the last item in ItemsSource; an empty source gives null from
						// LastOrDefault.
						this.ActivityViewList?.ScrollTo(this.ActivityViewList.ItemsSource.Cast<object>().LastOrDefault(),
														 ScrollToPosition.End, true);
					});
				}
				catch (Exception ex)
				{
					Logger.Instance.CaptureException(ex);
				}
                isScrollCalled = false;
            }
		}

		bool isTypingSent = false;
		void TypeMsgEntry_TextChanged_IsFriendTyping(object sender, TextChangedEventArgs e)
		{
			if (!isTypingSent && (e.NewTextValue != null && e.NewTextValue.Length > (e.OldTextValue ?? "").Length)) {
				isTypingSent = true;
				// Suppresses further typing notices for five seconds after one is sent, and only
				// while text grows.
				Task.Delay (5000).ContinueWith (t => isTypingSent = false);
				ViewModel.IsFriendTypingCmd.Execute (null);
			}
		}

		private void TypeMsgEntry_TextChanged_UWPonly(object sender, TextChangedEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace(e.OldTextValue) && !string.IsNullOrWhiteSpace(e.NewTextValue)) {
				// Removes the old text from the new text to isolate what was typed. For example,
				// old "hi" and new "hi\n" leave "\n", length 1 with the newline at index 0, so the
				// message is sent and resizing is skipped.
				var filteredMessage = e.NewTextValue.Replace (e.OldTextValue, "");

				int newLineInd = filteredMessage.IndexOf ('\n');
				if (filteredMessage.Length == 1 || filteredMessage.Length == 2)
				{
					if (newLineInd == 0 || newLineInd == 1)
					{
						DoAnimate (this.sendBtn);
						ViewModel.SendMessageCmd.Execute (null);
						return;
					}
				}
			}
			if (e.NewTextValue!=null)
			{
				int lines=e.NewTextValue.Split(new[] { '\n' }).Length;
				// Height rule, e.g. with WordsPerLine 40: one line of 30 chars gives 40, one of 50
				// chars gives 70, two lines give 70, three give 105, and five are capped at 105.
				this.typeMsgEntry.HeightRequest= lines==1 ? (e.NewTextValue.Length < WordsPerLine ? 40 : 70) : (lines >3 ? 105 : lines*35);
			}
		}
		private void TypeMsgEntry_TextChanged_for_IOS_Android(object sender, TextChangedEventArgs e)
		{
            if (e.NewTextValue != null)
            {
                int lines = e.NewTextValue.Split(new[] { '\n' }).Length;
                this.typeMsgEntry.HeightRequest = lines == 1 ? (e.NewTextValue.Length < WordsPerLine ? 40 : 70) : (lines > 3 ? 105 : lines * 35);
            }
        }

		private void TypeMsgEntry_Focused (object sender, FocusEventArgs e)
		{
			IsMsgKeyboardFocused = e.IsFocused;
			//Listview size adaptation on keyboard slideup & down - only on Chat Page
			if (Device.RuntimePlatform == "iOS") {
				// On iOS a row is grown by the keyboard height while the entry is focused, keeping
				// the list above the keyboard.
				iosrr.Height = IsMsgKeyboardFocused ? MainViewModel.IosKeyBoardHeight : 0;
			} 
			if (IsMsgKeyboardFocused) {
				try
				{
					AllGroupsAndUsersGrid.WidthRequest = 0;
					// A longer delay than the default so the keyboard can finish sliding up before
					// scrolling.
					ScrollToLast(350);
				}
				catch { }
			}
        }

		private void ChatPage_SizeChanged (object sender, EventArgs e)
		{
			try {
				AllGroupsAndUsersGrid.WidthRequest = base.Width;
			} catch
			{
			}
		}

		/// <summary>
		/// Each open layer is closed in turn, the topmost first; returning true consumes the press.
		/// </summary>
		protected override bool OnBackButtonPressed ()
		{
			base.OnBackButtonPressed ();
			if (ViewModel.IsFrameVisible) {
				ViewModel.CloseBlindGrid ();
				return true;
			}
			if (ViewModel.IsChatPopup) {
				PopupVisiSwitch.Command.Execute (null);
				return true;
			}
			if (ViewModel.IsContactSearchPopup) {
				ViewModel.ContactSearchTriggerCmd.Execute (null);
				return true;
			}
			if (ViewModel.SelectedEntity!=null)
			{
				ViewModel.SelectedEntity=null;
				return true;
			}
			if (ViewModel.IsBroadCasting) {
				ViewModel.ExitOnBroadcast.Invoke ();
				return true;
			}
			// With no layer open, a dirty state shows a toast asking for another press instead of
			// exiting.
			if (ViewModel.IsDirty())
			{
				ViewModel.ClearDirty();
				ViewModel.ToastMessageCommand.Execute ("Press back again to exit.");
				return true;
			}
			// Only here does the press reach the delegate, and false lets the platform handle it.
			backBtnDelegate.Invoke("ChatPage");
			return false;
		}

		public void AppendEmojiFunction (object sender, EventArgs ea)
		{
			// The send-typing handler is detached while the emoji is appended and reattached
			// afterwards, so any TextChanged raised by this change skips it.
			this.typeMsgEntry.TextChanged -= TypeMsgEntry_TextChanged_SendTyping;

			ViewModel.TypedMessage  += (sender as Label).Text;
			// If the keyboard is not up, the emoji is sent right away as a message.
			if (!IsMsgKeyboardFocused) {
				ViewModel.SendMessageCmd.Execute (null);
			}
			this.typeMsgEntry.TextChanged += TypeMsgEntry_TextChanged_SendTyping;
		}
        public void OnRecevierUserTapped(object sender, EventArgs ea)
        {
            var model = (IMessageItem)((TappedEventArgs)ea).Parameter;
            if(model.BelongsTo is GroupViewModel)
            {
                // SenderID is read as "code-phone"; e.g. "91 - 12345" gives country code "+91" and
                // phone "12345". Only group messages open a contact this way.
                string[] arr = model.SenderID.Split('-');
                var countryCode = arr[0].Trim();
                countryCode = countryCode.Contains("+") ? countryCode : $"+{countryCode}";
                SocialContact contact = new SocialContact() { CountryCode = countryCode, Phone = arr[1].Trim(), FirstName = model.Title2 };
                ViewModel.GoCommand.Execute(contact);
            }
        }

        public void MessageHandlingDialogBox (object sender, EventArgs ea)
		{
			if (sender is Grid) {
                MessageOperation param = MessageOperation.NONE;
                // The tapped option's parameter is parsed by name into MessageOperation; a null or
                // unmatched value stays NONE and just closes the dialog.
                var option = ((TappedEventArgs)ea).Parameter;
                if (option != null)
                {
                    Enum.TryParse(option.ToString(), out param);
                }
                switch (param)
                {
                    case MessageOperation.COPY:
                        dialogBoxGrid.IsVisible = false;
                        // The image marker text is stripped from the copied message and link.
                        ViewModel.CopyFormContentCmd.Execute($"{selectedMsgItem.Message} {selectedMsgItem.Link}".Replace("#Social Image#",""));
                        break;
					case MessageOperation.DELETE:
						dialogBoxGrid.IsVisible = false;
                        ViewModel.DeleteSelectedActivity(selectedMsgItem, MessageOperation.DELETE, false);
						break;
					case MessageOperation.DELETEALL:
						dialogBoxGrid.IsVisible = false;
                        ViewModel.DeleteSelectedActivity(selectedMsgItem, MessageOperation.DELETEALL, false);
						break;
                    default:
                        dialogBoxGrid.IsVisible = false;
                        break;
                }
			} else if (sender is Frame) {
				// A frame tap opens the dialog for that message, unless it is already showing.
				if (!dialogBoxGrid.IsVisible) {
					selectedMsgItem = (IMessageItem)((TappedEventArgs)ea).Parameter;
					cliplbl.Text = String.Format ("{0}: {1}", selectedChat.Title, selectedMsgItem.Message);
					dialogBoxGrid.IsVisible = true;
					// Delete-for-all is offered only for messages this user sent.
					delAllGrid.IsVisible = (selectedMsgItem is SentMsgViewModel) ;
				}
			}
		}

		public void OpenImage(object sender, EventArgs ea)
		{
			var url = ((TappedEventArgs)ea).Parameter;
            if (url == null || string.IsNullOrWhiteSpace(url.ToString()))
            {
                return;
            }

            string url_str = url.ToString();

			// Looks for the image in the local gallery by URL first.
			var thisImage = ViewModel.SocialImages.FirstOrDefault(si => si.URL == url_str);
			if (thisImage!= null)
			{
                ViewModel.OpenPreview(thisImage, false);
				return;
			}

			// Otherwise the full image is loaded from the server by dropping "_thumb", e.g.
			// "a_thumb.jpg" becomes "a.jpg".
			ImageSource source = ImageSource.FromUri(new Uri(url_str.Replace("_thumb", ""))); 
			ViewModel.CurrentSocialImage = null;
			ViewModel.DisplayInAppToastMessage($" Not found in gallery.{Environment.NewLine} Loading from server... ", InfoType.info, 2);
			ViewModel.CurrentImage = source;
            Task.Run(() =>
            {
                    ViewModel.OpenPreview(thisImage, false);
            });
		}


		private void SocialImages_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
		{
            lock (_imagesLock) {
				try
				{
					// Only the first old or new item of each change is handled; UI work is
					// marshalled to the main thread.
					if (e.Action == NotifyCollectionChangedAction.Remove)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							var removed = (ImageViewModel)e.OldItems[0];
							string classID = removed.ID.ToString();
							// Gallery views carry their image's ID as ClassId, which is how the
							// removed image's view is found.
							var childOfUI = this.GalleryStack.Children.FirstOrDefault(a => a.ClassId == classID);
							if (childOfUI != null)
							{
								removed.IsOnMultiSelect = false;
								this.GalleryStack.Children.Remove(childOfUI);
								(childOfUI as ImageBox).Dispose();
							}
						});
					}
					else if (e.Action == NotifyCollectionChangedAction.Add)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							var added = (ImageViewModel)e.NewItems[0];
							var ib = new ImageBox(added, true) { HeightRequest = 65, WidthRequest= 75};
							ib.ClassId = added.ID.ToString();
							// New images are inserted at index 0, so the strip shows the newest
							// first.
							GalleryStack.Children.Insert(0, ib);
						});
					}
				}
				catch
				{ }
            }
		}
		public void LoadGallery(object sender, EventArgs ea)
		{
			ViewModel.IsGalleryVisible  = !ViewModel.IsGalleryVisible;
		}

		public async void SendLocation (object sender, EventArgs ea)
		{
			string latlong = "";
			// Up to six readings, each with a 10000 timeout, are taken until one is accurate to
			// below 15; any exception ends the attempts.
			for (int i = 0; i <= 5; i++) {
				try {
					locBtnLbl.Text = "refining";
					var pos = await ViewModel.Locator.GetPositionAsync (10000);
					if (pos.Accuracy < 15) {
						latlong = String.Format ("#Location#{0},{1}", pos.Latitude, pos.Longitude);
						break;
					}
				} catch {
					break;
				}
			}
			locBtnLbl.Text = "Send Location";
			// The location is placed in TypedMessage as "#Location#lat,long" for sending, not sent
			// here.
			if (latlong!="")
				ViewModel.TypedMessage = latlong;
		}	
	}
}
