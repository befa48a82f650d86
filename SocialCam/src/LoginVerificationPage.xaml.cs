/*
 * Binds the login view model to the page, opens or closes its country-code list on a tap on
 * SelectCountyCode and hides it when lstCounty loses focus, and shows each non-blank SearchMessage
 * as an alert while the page is visible.
 */
using System;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginVerificationPage : ContentPage
	{
        /// <summary>
        /// Kept so the event handlers can reach the view model after the constructor returns.
        /// </summary>
        LoginViewModel Viewmodel;

        public LoginVerificationPage(LoginViewModel viewmodel)
        {
            InitializeComponent();
            BindingContext = viewmodel;

            Viewmodel = viewmodel;

            //Tap gesture recognizer for the country code list
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command((obj) =>
                {
                    // Each tap flips visibility, so a second tap closes the list.
                    viewmodel.ShowCountryCodeList = !viewmodel.ShowCountryCodeList;
                })
            };
            SelectCountyCode.GestureRecognizers.Add(tapGestureRecognizer);

            lstCounty.Unfocused += LstCounty_Unfocused;
        }

        protected override void OnAppearing()
        {
            // Paired with the removal in OnDisappearing, so repeated appearances never stack
            // handlers and hidden pages raise no alerts.
            Viewmodel.OnMessageChanged += Viewmodel_OnMessageChanged;
        }

        protected override void OnDisappearing()
        {
            Viewmodel.OnMessageChanged -= Viewmodel_OnMessageChanged;
        }

        private void Viewmodel_OnMessageChanged(object sender, EventArgs e)
        {
            // Nothing to show without a message
            if (string.IsNullOrWhiteSpace(Viewmodel.SearchMessage))
            {
                return;
            }

            // Posts the alert to the UI thread, whichever thread raises the event.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(null, Viewmodel.SearchMessage, "ok");
            });
        }

        private void LstCounty_Unfocused(object sender, FocusEventArgs e)
        {
            Viewmodel.ShowCountryCodeList = false;
        }
    }
}
