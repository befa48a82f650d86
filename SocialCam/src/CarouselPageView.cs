/*
 * Swipeable container for the main screens, shown once an owner exists. The constructor creates
 * camera, gallery, chat and map pages but adds only chat. AddAllView adds the rest and restores
 * the page last shown, deferring that to the first appearance on Windows/UWP. It also subscribes
 * to view-change requests from the shared MainViewModel and to page changes. Each page change
 * stores the page's type name in PreviousPageTitle, which GetView maps back on the next start. The
 * back-button delegate given to each page either returns from a locked gallery preview to the page
 * that opened it, or stops the client and disposes the view model.
 */
using SocialCam.ViewModels;
using SocialCam.Views;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SocialCam 
{
    public class CarouselPageView: CarouselPage
    {
        CamView CamView;
        GalleryPage GalleryPage;
        ChatPage ChatPage;
        MainPage MainPage;
        MapPage MapPage;
        MainViewModel ViewModel { get; set; }
        /// <summary>
        /// Holds the page that was current when a gallery or preview request arrived; it is cleared
        /// when chat or map are requested directly.
        /// </summary>
        ContentPage PreviewPageCaller { get; set; }

        public CarouselPageView ()
        {
            Title = "CarouselPage";
            ViewModel = MainViewModel.Instance;

            CamView = new CamView(new BackBtnDelegate(BackButtonPressed));
            GalleryPage = new GalleryPage(new BackBtnDelegate(BackButtonPressed));
            ChatPage = new ChatPage(new BackBtnDelegate(BackButtonPressed));
            MapPage = new MapPage(new BackBtnDelegate(BackButtonPressed));
            // Only chat is a child at first, and AddView relies on that count of 1 to add the
            // other pages exactly once.
            this.Children.Add(ChatPage);
        }

        public void AddAllView()
        {
            AddView();

            if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == "UWP")
            {
                Appearing += CarouselPageView_Appearing_UWPonly;
            }
            else
            {
                CurrentPage = GetView(ViewModel.PreviousPageTitle);
            }


            ViewModel.OnViewChangeRequest += Instance_OnViewChangeRequested;
            CurrentPageChanged += CarouselPageView_CurrentPageChanged;
        }
        void AddView()
        {
            // This guard keeps repeated calls from adding duplicates; the debug page is added
            // last, and only in debug mode.
            if (Children.Count == 1)
            {
                Children.Add(CamView);
                Children.Add(GalleryPage);
                Children.Add(MapPage);

                if (ViewModel.IsDebugMode)
                {
                    MainPage = new MainPage(new BackBtnDelegate(BackButtonPressed));
                    this.Children.Add(MainPage);
                }
            }

            ViewModel.IsOnChatPage = true;
        }

        /// <summary>
        /// The names match the type names stored by the page-change handler; any other name,
        /// including null, falls back to the camera view.
        /// </summary>
        ContentPage GetView(string viewName)
        {
            switch (viewName)
            {
                case "GalleryPage": return GalleryPage;
                case "MainPage": return MainPage;
                case "ChatPage": return ChatPage;
                case "MapPage": return MapPage;
                default: return CamView;
            }
        }

        private void Instance_OnViewChangeRequested(string ViewName)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (ViewName)
                {
                    case "ChatPage":
                        PreviewPageCaller = null;
                        CurrentPage = ChatPage;
                        break;
                    case "MapPage":
                        PreviewPageCaller = null;
                        this.CurrentPage = MapPage;
                        break;

                    case "Preview":
                    case "GalleryPage":
                        // Remembering the caller lets an empty request or a gallery back press
                        // return to it while the preview is locked.
                        PreviewPageCaller = CurrentPage;
                        this.CurrentPage = GalleryPage;
                        break;

                    default:
                        // An empty or whitespace name asks to leave a locked preview; other
                        // unknown names do nothing.
                        if (string.IsNullOrWhiteSpace(ViewName))
                        {
                            if (ViewModel.LockPreview && PreviewPageCaller != null)
                            {
                                // This returns to the remembered caller and turns overlap mode
                                // off; it does nothing unless the preview is locked and a caller
                                // was recorded.
                                this.SelectedItem = null;
                                this.SelectedItem = PreviewPageCaller;
                                ViewModel.EnableOverlapMode = false;
                            }
                        }
                        break;
                }
            });
        }

        private async void CarouselPageView_CurrentPageChanged(object sender, EventArgs e)
        {
            if (this.CurrentPage != null)
            {
                if (this.CurrentPage.GetType().Name == "ChatPage")
                {
                    ViewModel.IsOnChatPage = true;
                }
                else
                {
                    ViewModel.IsOnChatPage = false;
                }

                // PreviousPageTitle still names the page being left, because it is updated
                // afterwards. For example, swiping from GalleryPage to MapPage calls ClosePreview
                // and then stores "MapPage".
                if (ViewModel.PreviousPageTitle == "GalleryPage")
                {
                    ViewModel.ClosePreview();
                }

                ViewModel.PreviousPageTitle = this.CurrentPage.GetType().Name;
                    await Task.Delay(10);
            }
        }

        protected  void BackButtonPressed (string viewName)
        {
            // Only a gallery back press during a locked preview returns to the caller; every other
            // case shuts the activity down.
            if (viewName == "GalleryPage" && ViewModel.LockPreview && PreviewPageCaller != null)
            {
                this.SelectedItem = null;
                this.SelectedItem = PreviewPageCaller;
                ViewModel.EnableOverlapMode = false;
            }
            else
            {
                if (ViewModel.CloseActivityCommand != null)
                {
                    ViewModel.CloseActivityCommand.Execute("");
                }
                // StopAsync is started but not awaited.
                MainViewModel.Client.StopAsync ();

                this.SelectedItem = null;
                // The handler is unsubscribed before CurrentPage is cleared, so the null
                // assignment does not run the page-change logic.
                this.CurrentPageChanged -= CarouselPageView_CurrentPageChanged;

                this.CurrentPage = null; 
                ViewModel.Dispose();
            }
        }
		protected override void OnSizeAllocated(double width, double height)
		{
			try 
			{
				// Exceptions from the base layout pass are caught and discarded.
				base.OnSizeAllocated(width, height);
			}
			catch 
			{ 
			}
		}
		void CarouselPageView_Appearing_UWPonly(object sender, EventArgs e)
		{
			// The handler removes itself, so the page restore and chat activity load run only on
			// the first appearance.
			Appearing -= CarouselPageView_Appearing_UWPonly;
            this.CurrentPage = GetView(ViewModel.PreviousPageTitle);

            ViewModel.Load_IChatActivity(2000);
		}
    }
}
