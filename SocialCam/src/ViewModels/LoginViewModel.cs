using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json;
using SocialCam.Models;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// The login page (LoginVerificationPage): the owner picks a dialling code and types the
    /// number, is looked up in the contacts, and proves the number with an SMS code, or, where the
    /// phone cannot send one, confirms it. The owner is then stored as "OwnerInfo".
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private const string PRIVACY_POLICY = "https://socialcam.example/privacy";
        private CountryCode selectedCountryCode;
        private string enterPhoneNumber;
        private List<SocialContact> availableContacts = new List<SocialContact>();
        private SocialContact selectedContact;
        private bool showCountryCodeList;
        private bool isSecondPageVisible;
        private bool hasVerificationCode;
        private bool noVerification;
        private bool ihaveNoTelephony;
        private bool isBusy;
        private string searchMessage;
        private string sentCode;
        private readonly MyTelephony telephony;

        /// <summary>
        /// Raised once the owner is stored.
        /// </summary>
        public event EventHandler OnOwnerSet;

        /// <summary>
        /// Raised when SearchMessage gets a new message.
        /// </summary>
        public event EventHandler OnMessageChanged;

        /// <summary>
        /// Starts from the country of the SIM, and from the line's number where the phone knows it.
        /// </summary>
        public LoginViewModel()
        {
            telephony = DependencyService.Get<IContactInfo>().GetDevicePhoneNumber();
            SelectedCountryCode = CountryCodes.FirstOrDefault(c => c.sISOCode == telephony?.sISOCode) ?? CountryCodes.First();
            var line = telephony?.FullPhonePlus?.TrimStart('+');
            if (!string.IsNullOrEmpty(line) && line.StartsWith(selectedCountryCode.sPhoneCode))
                enterPhoneNumber = line.Substring(selectedCountryCode.sPhoneCode.Length);
        }

        #region Country code
        public List<CountryCode> CountryCodes { get { return CountryCodeJson.GetAllCountryCode; } }

        public CountryCode SelectedCountryCode
        {
            get { return selectedCountryCode; }
            set
            {
                if (value == null)
                    return;
                selectedCountryCode = value;
                RaisePropertyChanged();
                RaisePropertyChanged("CountryCodeFlag");
                RaisePropertyChanged("CountyCodeLabel");
                ShowCountryCodeList = false;
            }
        }

        public ImageSource CountryCodeFlag { get { return selectedCountryCode.CountryFlag; } }

        public string CountyCodeLabel { get { return "+" + selectedCountryCode.sPhoneCode; } }

        public bool ShowCountryCodeList
        {
            get { return showCountryCodeList; }
            set { showCountryCodeList = value; RaisePropertyChanged(); }
        }
        #endregion

        #region Phone number and contact
        /// <summary>
        /// The number without the dialling code; the contacts holding what is typed are listed.
        /// </summary>
        public string EnterPhoneNumber
        {
            get { return enterPhoneNumber; }
            set
            {
                enterPhoneNumber = value;
                RaisePropertyChanged();
                FindInContacts();
            }
        }

        public List<SocialContact> AvailableContacts
        {
            get { return availableContacts; }
            private set { availableContacts = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The owner as found in the contacts; null while not found.
        /// </summary>
        public SocialContact SelectedContact
        {
            get { return selectedContact; }
            set
            {
                selectedContact = value;
                RaisePropertyChanged();
                RaisePropertyChanged("IsContactSelected");
                RaisePropertyChanged("SelectedContactFullName");
            }
        }

        public bool IsContactSelected { get { return selectedContact != null; } }

        public string SelectedContactFullName { get { return selectedContact?.FullName; } }

        /// <summary>
        /// The owner's name when the contacts do not hold the number.
        /// </summary>
        public string EnterName { get; set; }

        private string FullPhonePlus { get { return "+" + selectedCountryCode.sPhoneCode + enterPhoneNumber; } }

        private async void FindInContacts()
        {
            var typed = enterPhoneNumber;
            var found = typed?.Length > 3 ? await DependencyService.Get<IContactInfo>().GetContact(typed, true) : null;
            if (typed == enterPhoneNumber)
                AvailableContacts = found ?? new List<SocialContact>();
        }

        /// <summary>
        /// "Next": takes the contact picked from the list while its number is the one typed, or looks
        /// the number up in the contacts, and opens the second page, where the number is proven by
        /// SMS, or only confirmed when it is this phone's own line or the phone has no SMS.
        /// </summary>
        public ICommand GoSecondPageCmd
        {
            get
            {
                return new Command(async obj =>
                {
                    if (string.IsNullOrWhiteSpace(enterPhoneNumber) || !enterPhoneNumber.All(char.IsDigit))
                    {
                        SearchMessage = "Please type your phone number, digits only.";
                        return;
                    }
                    if (selectedContact?.FullPhonePlus != FullPhonePlus)
                        SelectedContact = await DependencyService.Get<IContactInfo>().GetContact(selectedCountryCode.sPhoneCode, enterPhoneNumber);
                    IhaveNoTelephony = telephony == null || !telephony.IsSmsCapable;
                    NoVerification = IhaveNoTelephony || telephony.FullPhonePlus == FullPhonePlus;
                    SearchMessage = NoVerification ? string.Format("Is {0} your number?", FullPhonePlus) : "";
                    IsSecondPageVisible = true;
                });
            }
        }
        #endregion

        #region Verification
        public bool IsSecondPageVisible
        {
            get { return isSecondPageVisible; }
            set { isSecondPageVisible = value; RaisePropertyChanged(); }
        }

        public bool HasVerificationCode
        {
            get { return hasVerificationCode; }
            set { hasVerificationCode = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The number needs no SMS code: it is this phone's line, or the phone cannot send SMS.
        /// </summary>
        public bool NoVerification
        {
            get { return noVerification; }
            set { noVerification = value; RaisePropertyChanged(); }
        }

        public bool IhaveNoTelephony
        {
            get { return ihaveNoTelephony; }
            set { ihaveNoTelephony = value; RaisePropertyChanged(); }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; RaisePropertyChanged(); }
        }

        public string VerificationCode { get; set; }

        /// <summary>
        /// Shown on the page and raised through OnMessageChanged.
        /// </summary>
        public string SearchMessage
        {
            get { return searchMessage; }
            set
            {
                searchMessage = value;
                RaisePropertyChanged();
                if (!string.IsNullOrWhiteSpace(value))
                    OnMessageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ICommand SendCodeCmd
        {
            get
            {
                return new Command(async obj =>
                {
                    if (selectedContact == null && string.IsNullOrWhiteSpace(EnterName))
                    {
                        SearchMessage = "Please type your name.";
                        return;
                    }
                    IsBusy = true;
                    sentCode = await DependencyService.Get<IContactInfo>().SendSMS(FullPhonePlus);
                    IsBusy = false;
                    if (sentCode == null)
                    {
                        SearchMessage = "The code could not be sent.";
                        return;
                    }
                    HasVerificationCode = true;
                    SearchMessage = string.Format("Type the code sent to {0}.", FullPhonePlus);
                });
            }
        }

        public ICommand VerifyMe
        {
            get
            {
                return new Command(obj =>
                {
                    if (VerificationCode?.Trim() == sentCode)
                        SetOwner();
                    else
                        SearchMessage = "The code is wrong.";
                });
            }
        }

        public ICommand YesMe { get { return new Command(obj => SetOwner()); } }

        /// <summary>
        /// Back to the number.
        /// </summary>
        public ICommand NotMe
        {
            get
            {
                return new Command(obj =>
                {
                    IsSecondPageVisible = false;
                    SelectedContact = null;
                    HasVerificationCode = false;
                    NoVerification = false;
                    IhaveNoTelephony = false;
                    sentCode = null;
                    VerificationCode = null;
                    SearchMessage = "";
                });
            }
        }

        public ICommand OpenPrivacyPolicyCmd { get { return new Command(obj => Device.OpenUri(new Uri(PRIVACY_POLICY))); } }

        /// <summary>
        /// Stores the owner, the contact found or one made of the number and EnterName, as
        /// "OwnerInfo" and in AppInfo.OwnerInfoStr, and raises OnOwnerSet.
        /// </summary>
        private void SetOwner()
        {
            var owner = selectedContact ?? new SocialContact();
            if (selectedContact == null)
            {
                if (string.IsNullOrWhiteSpace(EnterName))
                {
                    SearchMessage = "Please type your name.";
                    return;
                }
                var names = EnterName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                owner.FirstName = names[0];
                owner.LastName = names.Length > 1 ? names[names.Length - 1] : null;
            }
            owner.CountryCode = "+" + selectedCountryCode.sPhoneCode;
            owner.Phone = enterPhoneNumber;
            owner.FullPhonePlus = FullPhonePlus;
            var json = JsonConvert.SerializeObject(owner);
            DependencyService.Get<IPreference>().UpdateLocalSetting("OwnerInfo", json);
            AppInfo.OwnerInfoStr = json;
            OnOwnerSet?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
