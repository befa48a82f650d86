/*
 * Reads the phone rows of the device contacts provider and turns each row into a SocialContact
 * holding a first name, a last name and a number. GetAllDeviceContacts is the public entry.
 * GetPhoneContact runs a CursorLoader query synchronously through LoadInBackground, and
 * LoadContacts walks the resulting cursor and closes it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Provider;
using System.Collections.Generic;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Telephony;
using Java.IO;
using SocialCam.Models;
using Xamarin.Forms;

namespace SocialCam.Droid
{
	public class ContactLoader
	{
		public List<SocialContact> GetAllDeviceContacts ()
		{
			return LoadContacts ();
		}

		private ICursor GetPhoneContact ()
		{
			Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
			string[] projection = null;
			string selection = "contact_id";
			string[] selectionArgs = null;
			// Orders rows by display name, ascending, with locale-aware collation.
			string sortOrder = string.Format ("{0} COLLATE LOCALIZED ASC", ContactsContract.Contacts.InterfaceConsts.DisplayName);
			return (ICursor)new CursorLoader (Forms.Context.ApplicationContext, uri, projection, selection, selectionArgs, sortOrder).LoadInBackground ();
		}


		private List<SocialContact> LoadContacts ()
		{
			List<SocialContact> Contacts = new List<SocialContact> ();
			ICursor phones = GetPhoneContact ();

			while (phones.MoveToNext ()) {
				string Name = phones.GetString (phones.GetColumnIndex ("display_name"));
				string PhoneNumber = phones.GetString (phones.GetColumnIndex ("data4"));
               
				// Rows with no value in the data4 column are skipped.
				if (String.IsNullOrWhiteSpace (PhoneNumber))
					continue;
				SocialContact SingleContact = new SocialContact ();
				string TrimmedName = Name.Trim ();
               
				// For example, "Ana Maria Lopez" gives FirstName "Ana" and LastName "Lopez", so
				// middle words are dropped. A one-word name leaves LastName unset.
				if (TrimmedName.Contains (" ")) {
					SingleContact.FirstName = TrimmedName.Substring (0, TrimmedName.IndexOf (" ")); 
					SingleContact.LastName = TrimmedName.Substring (TrimmedName.LastIndexOf (" ") + 1); 
				} else {
					SingleContact.FirstName = TrimmedName;
				}
				SingleContact.FullPhonePlus = PhoneNumber;
				Contacts.Add (SingleContact);
			}
			phones.Close ();
			return Contacts;
		}

	}
    
}
