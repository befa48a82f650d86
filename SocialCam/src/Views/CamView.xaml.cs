using System;
using SocialCam.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SocialCam.ViewModels;


// cam view class
namespace SocialCam.Views
{
    /// <summary>
    /// cam view class
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CamView : ContentPage
    {
        private BackBtnDelegate backBtnDelegate;

        private MainViewModel ViewModel { get; set; }

        /// <summary>
        /// cam view constructor
        /// </summary>
        public CamView(BackBtnDelegate backBtnDelegate) : this()
        {
            this.backBtnDelegate = backBtnDelegate;
            // The view model is created in the parameterless constructor, which runs first, so it
            // is already set here.
            BindingContext = ViewModel;
        }

       
        public TapGestureRecognizer PopupVisiSwitch { get; set; }
        CamView()
        {
            ViewModel = MainViewModel.Instance;

            InitializeComponent ();
            //popup like switch gesture
            PopupVisiSwitch = new TapGestureRecognizer() { NumberOfTapsRequired = 1, Command = new Command(async obj => {

                ViewModel.IsCamPopup = !ViewModel.IsCamPopup;
            })
                 };
            btnPersonalize.GestureRecognizers.Add(PopupVisiSwitch);
            PersonalizeCtrl.AddCloseSwitch(PopupVisiSwitch);
          
            // Windows targets use a double tap on the frame to toggle the friend list; other
            // platforms use the frame's swipe and single-tap events instead.
            if (Device.RuntimePlatform == "Windows" || Device.RuntimePlatform == Device.UWP)
            {
                var gesTapFriendList = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 2,
                    Command = new Command(
                  obj =>
                {
                    ViewModel.ShowFriendList = !ViewModel.ShowFriendList;
            })
                };
                GestFrame1.GestureRecognizers.Add(gesTapFriendList);
            }
            else
            {
            
            
                GestFrame1.SingleTap += (s, e) =>
                {
                    OnSingleTapped(s);
                };
                GestFrame1.SwipeTop += (s, e) =>
                {
                    ShowFriendList();
                };
                GestFrame1.SwipeDown += (s, e) =>
                {
                    HideFriendList();
                };
            }
            // These handlers are attached to a shared view model instance, so they are detached
            // again when it raises its disposed event.
            ViewModel.ConfirmationBoxObj += Instance_DisplayMessage_New;
            ViewModel.OnDisposed += ViewModel_OnDisposed;

            // Assigned rather than added, so the most recently built view replaces any earlier
            // handler.
            ViewModel.ExitOnBroadcast = QuitCammy;
        }

        private void ViewModel_OnDisposed(object sender, EventArgs e)
        {
            ViewModel.ConfirmationBoxObj -= Instance_DisplayMessage_New;
            ViewModel.OnDisposed -= ViewModel_OnDisposed;
            
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        


        private void CamView_LayoutChanged(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Android back key override
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            // The base result is ignored; the return value below alone decides whether the page is
            // popped.
            base.OnBackButtonPressed();

            //if the personalize label popup is visible then this should close
            if (ViewModel.IsCamPopup)
            {
                // Runs the same toggle command as the personalize button, so with the popup shown
                // this always hides it. Returning true keeps the page open.
                PopupVisiSwitch.Command.Execute(null);
                return true;
            }
            if (ViewModel.IsBroadCasting)
            {
                // The confirmation is asynchronous; true is returned at once so the broadcast is
                // not left by this press, and only a confirmed answer leaves the app.
                QuitCammy();

                return true;
            }

            // A first press while dirty only clears the flag and shows a toast; the next press,
            // with the flag cleared, falls through to leave the page.
            if (ViewModel.IsDirty())
            {
                ViewModel.ClearDirty();
                ViewModel.ToastMessageCommand.Execute("Press back again to exit.");
                return true;
            }
            else
            {
                // Notifies the owner with this page's name before returning false so the platform
                // performs the default back navigation.
                backBtnDelegate.Invoke("CamView");
                return false;
            }

        }

     

        /// <summary>
        /// on stage swiped up this function is triggered.
        /// </summary>
        private void  ShowFriendList()
        {

            ViewModel.ShowFriendList = true;
        }


        /// <summary>
        /// on stage swiped down this function hides the friend list.
        /// </summary>
        private void HideFriendList()
        {
            ViewModel.ShowFriendList = false;
        }

        /// <summary>
        /// on single tapped command
        /// </summary>
        /// <param name="tapArgs"></param>
        private void OnSingleTapped(object tapArgs)
        {
            // Marshalled to the main thread because the tap event may be raised off the UI thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                //perform on single tapped
                ViewModel.SingleTapCammand.Execute(tapArgs);

            });
        }
    }

}
