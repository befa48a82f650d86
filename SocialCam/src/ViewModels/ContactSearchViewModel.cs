using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SocialCam.Models;
using Xamarin.Forms;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// The contact search (ContactSearchControl) over the device contacts (IContactInfo) and the
    /// users of the chats. Opened for one contact, it calls back as soon as one is tapped; opened
    /// for several, the taps collect in SocViewModel.SelectedSocContacts.
    /// </summary>
    public class ContactSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// The keyword with which IContactInfo returns every contact.
        /// </summary>
        private const string ALL = "***";
        private string searchWord = "";
        private bool isMultiSelectionMode;
        private Action<bool> onSelected;
        private IEnumerable<IChat> allChats = new List<IChat>();

        public ObservableCollection<SocViewModel> AvailableContacts { get; private set; } = new ObservableCollection<SocViewModel>();

        /// <summary>
        /// The contact tapped last while searching for one.
        /// </summary>
        public SocViewModel LastSelected { get; private set; }

        public string SearchWord
        {
            get { return searchWord; }
            set
            {
                searchWord = value ?? "";
                RaisePropertyChanged();
                Search();
            }
        }

        public ICommand ClearSearchCmd { get { return new Command(obj => SearchWord = ""); } }

        public bool IsMultiSelectionMode
        {
            get { return isMultiSelectionMode; }
            private set { isMultiSelectionMode = value; RaisePropertyChanged(); }
        }

        public ICommand SelectAllCmd
        {
            get { return new Command(obj => { foreach (var row in AvailableContacts) row.IsSelected = true; }); }
        }

        public ICommand UnselectAllCmd
        {
            get
            {
                return new Command(obj =>
                {
                    foreach (var row in AvailableContacts)
                        row.IsSelected = false;
                    SocViewModel.SelectedSocContacts.Clear();
                    RaisePropertyChanged("SelectedStatus");
                });
            }
        }

        /// <summary>
        /// The names (or numbers) of the selected contacts.
        /// </summary>
        public string SelectedStatus
        {
            get
            {
                return string.Join(", ", SocViewModel.SelectedSocContacts.GroupBy(c => c.FullPhonePlus)
                    .Select(g => g.Select(c => c.FullName).FirstOrDefault(n => n != "") ?? g.Key));
            }
        }

        /// <summary>
        /// The FullPhone of each selected contact, once.
        /// </summary>
        public List<string> SelectedContactsFullPhone
        {
            get { return SocViewModel.SelectedSocContacts.Select(c => c.FullPhone).Distinct().ToList(); }
        }

        /// <summary>
        /// Keeps the chats, whose users are found too, and lists every contact.
        /// </summary>
        public void LoadGorupsAndMyContacts(ObservableCollection<IChat> chats)
        {
            SetAllChat(chats);
            Search();
        }

        public void SetAllChat(ObservableCollection<IChat> chats)
        {
            allChats = chats;
        }

        /// <summary>
        /// Starts a search. isMulti collects several contacts, starting from the FullPhones in
        /// preselected; otherwise onSelected gets true when a contact is tapped.
        /// </summary>
        public void OpenSeachControl(bool isMulti, Action<bool> onSelected, List<string> preselected = null)
        {
            IsMultiSelectionMode = isMulti;
            this.onSelected = onSelected;
            SocViewModel.SelectedSocContacts.Clear();
            if (preselected != null)
                SocViewModel.SelectedSocContacts.AddRange(preselected.Select(p => new SocialContact { FullPhonePlus = "+" + p.Replace("-", "") }));
            RaisePropertyChanged("SelectedStatus");
            SearchWord = "";
        }

        public void CloseSeachControl()
        {
            onSelected = null;
            SearchWord = "";
        }

        /// <summary>
        /// The contacts whose number holds keyword (digits, "+" or "-") or whose name holds it.
        /// </summary>
        public IEnumerable<SocViewModel> SeachContact(string keyword)
        {
            return Task.Run(() => FindContacts(keyword)).Result.Select(c => new SocViewModel(c));
        }

        private List<SocialContact> FindContacts(string keyword)
        {
            bool isNumber = keyword.All(c => char.IsDigit(c) || c == '+' || c == '-');
            if (isNumber)
                keyword = keyword.Replace("-", "");
            var found = DependencyService.Get<IContactInfo>().GetContact(keyword, isNumber).Result ?? new List<SocialContact>();
            if (isNumber && found.Count == 0)
                found = allChats.OfType<MyInfoViewModel>().Where(u => u.Id.Replace("-", "").Contains(keyword.TrimStart('+')))
                    .Select(u => u.MyInfo.MyContact).ToList();
            return found;
        }

        /// <summary>
        /// Lists the contacts of the current SearchWord; an answer that comes after the word has
        /// changed again is dropped.
        /// </summary>
        private async void Search()
        {
            var word = searchWord;
            var found = await Task.Run(() => FindContacts(string.IsNullOrWhiteSpace(word) ? ALL : word.Trim()));
            Device.BeginInvokeOnMainThread(() =>
            {
                if (word != searchWord)
                    return;
                AvailableContacts = new ObservableCollection<SocViewModel>(found.Select(c =>
                {
                    var row = new SocViewModel(c);
                    row.PropertyChanged += Row_PropertyChanged;
                    return row;
                }));
                RaisePropertyChanged("AvailableContacts");
            });
        }

        private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsSelected")
                return;
            RaisePropertyChanged("SelectedStatus");
            var row = (SocViewModel)sender;
            if (!IsMultiSelectionMode && row.IsSelected)
            {
                LastSelected = row;
                onSelected?.Invoke(true);
            }
        }
    }
}
