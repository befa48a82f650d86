/*
 * Keeps a typed reference to the view's binding context and toggles a contact row's selection when
 * tapped. Flipping IsSelected on the tapped SocViewModel moves its contact between the shared
 * selected and unselected lists.
 */
using System;
using SocialCam.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class ContactSearchControl : ContentView
	{
		public ContactSearchControl ()
		{
			InitializeComponent ();
            this.BindingContextChanged += ContactSearchControl_BindingContextChanged;
		}

        void ContactSearchControl_BindingContextChanged(object sender, EventArgs e)
        {
            // ViewModel becomes null whenever the new context is not a ContactSearchViewModel.
            ViewModel = BindingContext as ContactSearchViewModel;
        }

        public ContactSearchViewModel ViewModel { get; set; }


        /// <summary>
        /// Unlike the row's own TapCmd, this always toggles, even outside multi-selection mode.
        /// </summary>
        public void OnTappedContact(object sender, EventArgs ea)
        {
            // Parameter is the row's CommandParameter, bound to Me in the item template; a null
            // parameter is ignored.
            var cmdParam = ((TappedEventArgs)ea).Parameter;
            if (cmdParam != null)
            {
                (cmdParam as SocViewModel).IsSelected = !(cmdParam as SocViewModel).IsSelected;
            }
        }
	}
}
