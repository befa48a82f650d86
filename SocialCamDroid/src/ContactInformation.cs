/*
 * Android contact and telephony service registered with the Forms DependencyService.
 * AccessContacts loads the device contacts into an in-memory list that the two GetContact
 * overloads search. GetContact with a country code matches on the full plus-prefixed number, and
 * GetContact with a keyword searches by number or name. SendSMS texts a four-digit code and
 * returns it, and GetDevicePhoneNumber reads SIM and device details. Failures come back as -1 or
 * null rather than exceptions.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using SocialCam.DataObjects;
using System.IO;
using SocialCam.Models;
using System.Threading.Tasks;
using Android.Telephony;
using Android.Content;
using Android.App;
using Android.Content.Res;
using Android.OS;
using SocialCam;
using SocialCam.Droid;
using System.Linq;

[assembly:Xamarin.Forms.Dependency(typeof(ContactInformation))]
namespace SocialCam.Droid
{
    public class ContactInformation : IContactInfo
	{
        private ContactLoader cl;
        /// <summary>
        /// Stays null until AccessContacts runs, so every lookup depends on that call happening
        /// first.
        /// </summary>
        private List<Models.SocialContact> AllContacts;
        public ContactInformation()
		{
		}

        /// <summary>
        /// Returns the number of contacts loaded, or -1 if loading throws, for example without
        /// contacts permission.
        /// </summary>
        public async Task<int> AccessContacts()
        {
            try
            {
                // Assigning an empty list first means that, if the loader throws, lookups still
                // see an empty list and not null.
                AllContacts = new List<Models.SocialContact>();
                cl = new ContactLoader();
                AllContacts = cl.GetAllDeviceContacts();
                return AllContacts.Count;
            }
            catch (System.Exception noaccess)
            {
                await Task.Delay(1);
                return -1;
            }

        }

        /// <summary>
        /// Prefixes "+" when it is missing, so "91" and "12345" become "+9112345" before the match.
        /// A match has its CountryCode and Phone overwritten in the shared list. Returns null when
        /// nothing matches or when lookup throws.
        /// </summary>
        public async Task<SocialContact> GetContact(string CountryCode, string PhoneNumber)
        {

            return await Task.Run(() =>
                {
                    SocialContact TheContact = null;
                    try
                    {
                        CountryCode = CountryCode.Contains("+") ? CountryCode : ("+" + CountryCode);
                        var FullPhoneNumber = CountryCode + PhoneNumber;
                        var Contact = AllContacts.FirstOrDefault(a => a.FullPhonePlus == FullPhoneNumber);
                        if (Contact != null)
                        {
                            Contact.CountryCode = CountryCode;
                            Contact.Phone = PhoneNumber;
                            TheContact = Contact;
                        }

                    }
                    catch
                    {
                    }
                    return TheContact;

                });

        }

        /// <summary>
        /// Number search is a substring match on FullPhonePlus. Name search is case-insensitive. A
        /// keyword containing "***" becomes "", which every name contains, so all contacts are
        /// returned. Returns null on any exception, such as a missing prior AccessContacts.
        /// </summary>
        public async Task<List<SocialContact>> GetContact(string SearchkeyWord, bool IsPhone)
        {
            try
            {
                if (IsPhone)
                {
                    await Task.Delay(1);
                    return AllContacts.Where(a => a.FullPhonePlus.Contains(SearchkeyWord)).ToList();
                }
                else
                {
                    SearchkeyWord = SearchkeyWord.Contains("***") ? "" : SearchkeyWord.ToLower();
                    return  AllContacts.Where(a => a.FullName.ToLower().Contains(SearchkeyWord)).ToList();
                }


            }
            catch
            {
                return null;
            }
        }

        public async Task<string> SendSMS(string number)
        {
            try
            {
                await Task.Delay(1);
                int randomNumber;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    var buffer = new byte[4];
                    rng.GetBytes(buffer);
                    // Takes four random bytes as an unsigned int modulo 10000, giving 0 to 9999.
                    // The "D4" format pads the result, so 42 becomes "0042".
                    randomNumber = (int)(BitConverter.ToUInt32(buffer, 0) % 10000);
                }
                string verificationCode = randomNumber.ToString("D4");
                string smsText = string.Format(verificationCode +
                    " is verification code for Social Cam.");

                Android.Telephony.SmsManager smsManager = Android.Telephony.SmsManager.Default;
                smsManager.SendTextMessage(number, null, smsText, null, null);
                // Returns the code so the caller can compare it with what the user enters, or null
                // if sending fails.
                return verificationCode;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the SIM country in upper case and the line number with "+" added when it is
        /// missing. Returns null and logs the message if any read throws, for example when the line
        /// number is null.
        /// </summary>
        public MyTelephony GetDevicePhoneNumber()
        {
            try
            {

                var Telephony = (TelephonyManager)Forms.Context.ApplicationContext.GetSystemService(Android.Content.Context.TelephonyService);
                var phoneNumber = Telephony.Line1Number;
                phoneNumber = phoneNumber.Contains("+") ? phoneNumber : ("+" + phoneNumber);
                return new MyTelephony
                {
                    sISOCode = Telephony.SimCountryIso.ToUpper(),
                    FullPhonePlus = phoneNumber,
                    IsSmsCapable = Telephony.IsSmsCapable,
                    DeviceId = Telephony.DeviceId,
                    DeviceSoftwareVersion = Telephony.DeviceSoftwareVersion,


                };
            }
            catch(Exception err)
            {
                Console.WriteLine(err.Message);
                return null;
            }
            

        }

    }


}
