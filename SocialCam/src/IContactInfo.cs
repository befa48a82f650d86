/*
 * Declares asynchronous contact access: lookup by country code and number, keyword search with a
 * number flag, SMS sending, and reading the device's number.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SocialCam.Models;

namespace SocialCam
{
    public interface IContactInfo
    {
        Task<int> AccessContacts();

        Task<SocialContact> GetContact(String CountryCode, string PhoneNumber);

        Task<List<SocialContact>> GetContact(String SearchkeyWord, bool IsNumber);

        Task<String> SendSMS(String number);

        MyTelephony GetDevicePhoneNumber();
        
    }
}
