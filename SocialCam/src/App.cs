/*
 * Application entry that chooses its first page from whether owner info is stored. With none, it
 * shows a login verification page and waits for that view model's OnOwnerSet event. Otherwise it
 * builds the carousel of main views and starts contact initialization. Contact access runs in a
 * background task and reports failure as a toast or alert on the main thread. An exception during
 * construction replaces the main page with one showing the message and stack trace, and lifecycle
 * overrides keep AppInfo.IsAppVisible current.
 */
using Xamarin.Forms;
using SocialCam.ViewModels;
using System;
using System.Threading.Tasks;

namespace SocialCam  
{
    public class App : Application
    {
        public event EventHandler OnLoadingMainView;
		public bool HasOwner { get; set; }

        /// <summary>
        /// Passing false skips the background contact request entirely.
        /// </summary>
        public App(bool accessContact = true)
        {
            try
            {
				XamarinMapExt.MyCustomMap.Init();
				AppInfo.StartTime = DateTime.Now; 

				if (accessContact)
				{
					AccessContacts();
				}

				LoadApp();
			}
            catch (Exception ex)
            {
                // Failures in map init, contact start or LoadApp end up on this page instead of
                // ending start-up.
                var ErrorPage = new ContentPage();

                ErrorPage.Content = new Label
                {
                    Text = ex.Message + Environment.NewLine + ex.StackTrace,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                };
                MainPage = ErrorPage;
            }
        }

		private void AccessContacts ()
		{
			Task.Run (async() => 
				{
					try
					{
						// A result of -1 is sent into the catch below, the same as any thrown
						// exception.
						if (await DependencyService.Get<IContactInfo>().AccessContacts() == -1)
						{
							throw new Exception ("Contact-error");
						}
					}
					catch 
					{
						// Short pause before the message (an in-app toast for an owner, an alert on
						// the login page), then marshalled to the main thread because it touches the UI.
						await System.Threading.Tasks.Task.Delay (500);
						Device.BeginInvokeOnMainThread (() =>
							{
								var message = string.Format ("Problem accessing the contact list.{0}Please close completely and reopen.", Environment.NewLine);
								if (HasOwner)
									MainViewModel.Instance.DisplayInAppToastMessage (message, InfoType.contact, 7);
								else
									MainPage.DisplayAlert (null, message, "ok");
							});
					}
				});
		}

		private void LoadApp()
		{
			// The stored setting is read only while the static value is still null, so a value
			// already held in AppInfo takes precedence.
			if (AppInfo.OwnerInfoStr == null)
			{
				AppInfo.OwnerInfoStr = DependencyService.Get<IPreference>().GetLocalSettingValue("OwnerInfo");
			}
				
			LoginViewModel ViewModel;
			// An empty or whitespace-only value counts as no owner.
			if (string.IsNullOrWhiteSpace (AppInfo.OwnerInfoStr)) {
				ViewModel = new LoginViewModel ();
				ViewModel.OnOwnerSet += Viewmodel_OnOwnerSet;
				MainPage = new LoginVerificationPage(viewmodel : ViewModel);
			} 
			else {
				// HasOwner is set true only here and is never reset.
				HasOwner = true;

				var carouselpage = new CarouselPageView();
				MainPage = carouselpage;
				// The carousel becomes MainPage before AddAllView adds the remaining views and
				// picks the current one.
				carouselpage.AddAllView();

				MainViewModel.Instance.InitializeContacts (ContactCount : 0);
			}
		}

        private void Viewmodel_OnOwnerSet(object sender, EventArgs e)
        {

			Device.BeginInvokeOnMainThread(() =>
			{
				// LoadApp checks the owner info again, and the main-view setup below runs only if
				// that check now set HasOwner.
				LoadApp();  

				if (HasOwner) 
				{ 
					MainViewModel.ConnectServer();

					// Subscribers receive null for both sender and event args.
					if (OnLoadingMainView != null)
						OnLoadingMainView(null, null);

					MainViewModel.Instance.Initialization3();
				}
			});
        }

        protected override void OnStart()
        {
			AppInfo.IsAppVisible = true;
        }

        protected override void OnSleep()
        {
			AppInfo.IsAppVisible = false;
        }

        protected override void OnResume()
        {
			AppInfo.IsAppVisible = true;
			// This reconnects on every resume, whether or not an owner exists.
			MainViewModel.ConnectServer ();
			// The location may have been turned on or off in the settings meanwhile.
			if (HasOwner)
				MainViewModel.Instance.AppLocationChangePermission ();
        }
    }
}
