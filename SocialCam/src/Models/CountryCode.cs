using Xamarin.Forms;

namespace SocialCam.Models
{
    /// <summary>
    /// One country of CountryCodeJson; the field names are the JSON keys there.
    /// </summary>
    public class CountryCode
    {
        public string sISOCode { get; set; }

        public string sName { get; set; }

        /// <summary>
        /// Dialling code without "+", such as "44".
        /// </summary>
        public string sPhoneCode { get; set; }

        /// <summary>
        /// Embedded resource name of the flag picture.
        /// </summary>
        public string sCountryFlag { get; set; }

        public ImageSource CountryFlag
        {
            get { return ImageSource.FromResource(sCountryFlag, typeof(CountryCode)); }
        }

        /// <summary>
        /// Row text of the country list, such as "United Kingdom (+44)".
        /// </summary>
        public string DisplayStr
        {
            get { return string.Format("{0} (+{1})", sName, sPhoneCode); }
        }
    }

    /// <summary>
    /// What the phone tells about its own line (IContactInfo.GetDevicePhoneNumber).
    /// </summary>
    public class MyTelephony
    {
        /// <summary>
        /// ISO code of the SIM's country, upper case.
        /// </summary>
        public string sISOCode { get; set; }

        public string FullPhonePlus { get; set; }

        public bool IsSmsCapable { get; set; }

        public string DeviceId { get; set; }

        public string DeviceSoftwareVersion { get; set; }
    }
}
