using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SocialCam.Droid
{
    /// <summary>
    /// Android implementation of IGeneric: the dialogs, shown over the current page.
    /// </summary>
    public class GenericImplementation : IGeneric
    {
        public Task Dialog(String title, String message, String buttonText)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, buttonText);
        }

        public Task<bool> Confirm_YN_Dialog(String title, String message, String yesText, String noText)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, yesText, noText);
        }
    }
}
