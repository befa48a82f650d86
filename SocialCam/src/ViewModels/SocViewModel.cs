/*
 * Tracks which contacts in a contact list are selected, one view model per contact row, with two
 * static lists shared across all rows. Setting IsSelected is the single path that changes
 * selection: the Select, Unselect and Tap commands all go through it, and it moves the contact
 * between the two shared lists by FullPhonePlus. Because the lists are static, every row sees the
 * same selection, and IsMutliSelectionMode reflects the whole list rather than this row.
 */
using SocialCam.Models;
using Xamarin.Forms;
using System.Collections.Generic;

namespace SocialCam.ViewModels
{
	public class SocViewModel : ViewModelBase
	{
        /// <summary>
        /// Shared by every row: holds the selected contacts, matched by FullPhonePlus. A contact
        /// moves between this list and UnSelectedSocContacts as it is selected or unselected.
        /// </summary>
        public static List<SocialContact> SelectedSocContacts = new List<SocialContact>();
        /// <summary>
        /// Receives contacts as they are unselected; AddSocContact rebuilds it without any entry
        /// matching the added number.
        /// </summary>
        public static List<SocialContact> UnSelectedSocContacts = new List<SocialContact>();

        public SocViewModel(SocialContact socContact)
		{
            SocContact = socContact;
            UnselectCmd = new Command(UnDoInvite);
            SelectCmd = new Command(DoInvite);
            TapCmd = new Command(DoTapInvite);
            // Restores the selected state for a contact already in the shared list; going through
            // the setter also appends it there again, so the list can hold the same number twice.
            if (Contains(socContact))
            {
                IsSelected = true;
            }
		}
        Color _selectColor;
        public Color SelectColor
        {
            get { return _selectColor; }
            set
            {
                _selectColor = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Matches by FullPhonePlus, not by reference, so a new SocialContact object with the same
        /// number counts as selected.
        /// </summary>
        private bool Contains(SocialContact socContact)
        {
            foreach (var c in SelectedSocContacts)
            {
                if (c.FullPhonePlus == socContact.FullPhonePlus)
                    return true;
            }
            return false;
        }

        public SocialContact SocContact { get; set; }

        public SocialContact SocialContact { get { return SocContact; } }

        /// <summary>
        /// The row itself, handed to the tap of the contact list.
        /// </summary>
        public SocViewModel Me { get { return this; } }

        public string ShortFirstName { get { return SocContact.FirstName; } }

        public string FullName { get { return SocContact.FullName; } }

        public string FullPhonePlus { get { return SocContact.FullPhonePlus; } }

        public string Email { get { return SocContact.Email; } }

        public Command UnselectCmd { get; set; }

        private bool _isSelected;
        public bool IsMutliSelectionMode
        {
            // On while at least one contact is selected. A tap then toggles selection; otherwise
            // it selects the contact.
            get { return SelectedSocContacts.Count > 0; }
        }
        /// <summary>
        /// Example: with nothing selected, a tap selects this row; if this is then the only
        /// selection, a second tap unselects it and the count falls back to zero.
        /// </summary>
        void DoTapInvite()
        {
            if (IsMutliSelectionMode)
            {
                IsSelected = !IsSelected;
            }
            else
            {
                IsSelected = true;
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // Runs on every assignment, even if the value is unchanged, so setting true twice
                // adds the contact twice.
                if (value==false)
                {
                    RemoveSocContact(SocContact);
                }
                if (value==true)
                {
                    AddSocContact(SocContact);
                }
                RaisePropertyChanged();
                RaisePropertyChanged("IsMutliSelectionMode");
            }
        }

        public void RemoveSocContact(SocialContact c)
        {
            SocViewModel.UnSelectedSocContacts.Add(c);
            List<SocialContact> newList = new List<SocialContact>();
            // Drops every entry with the same number, not only the first.
            foreach (var sc in SelectedSocContacts)
            {
                if (sc.FullPhonePlus != c.FullPhonePlus)
                {
                    newList.Add(sc);
                }
            }
            // Replaces the list object, so anything still holding the old SelectedSocContacts
            // reference keeps the stale contents.
            SelectedSocContacts = newList;
            RaisePropertyChanged("IsMutliSelectionMode");

        }
        public void AddSocContact(SocialContact c)
        {
            List<SocialContact> newList = new List<SocialContact>();
            foreach (var sc in UnSelectedSocContacts)
            {
                if (sc.FullPhonePlus != c.FullPhonePlus)
                {
                    newList.Add(sc);
                }
            }
            // Replaces the list object as well; the contact is then appended to the selected list
            // without a duplicate check.
            UnSelectedSocContacts = newList;
            SocViewModel.SelectedSocContacts.Add(c);
            RaisePropertyChanged("IsMutliSelectionMode");
        }

        public Command SelectCmd { get; set; }


        public Command TapCmd { get; set; }
        void UnDoInvite()
        {
            IsSelected = false;
        }


        void DoInvite()
        {
            IsSelected = true;
        }
    }
}
