using System.Linq;

namespace SocialCam.Models
{
    /// <summary>
    /// A person from the address book, or the owner of this phone (kept as JSON in the local
    /// setting "OwnerInfo"). The phone id used everywhere else is FullPhone, "&lt;cc&gt;-&lt;number&gt;".
    /// </summary>
    public class SocialContact
    {
        private string fullPhonePlus;

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FullName
        {
            get { return string.Format("{0} {1}", FirstName, LastName).Trim(); }
        }

        /// <summary>
        /// Dialling code with its "+", such as "+44".
        /// </summary>
        public string CountryCode { get; set; }

        /// <summary>
        /// The number without the dialling code.
        /// </summary>
        public string Phone { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// URL of the uploaded profile picture; stored here so it is saved with "OwnerInfo".
        /// </summary>
        public string ProfilePicStr { get; set; }

        /// <summary>
        /// "+&lt;cc&gt;&lt;number&gt;". Address-book contacts set it from the stored number; otherwise it is
        /// built from CountryCode and Phone.
        /// </summary>
        public string FullPhonePlus
        {
            get { return fullPhonePlus ?? ("+" + CountryCode?.TrimStart('+') + Phone); }
            set { fullPhonePlus = value; }
        }

        /// <summary>
        /// "&lt;cc&gt;-&lt;number&gt;". A contact known only by FullPhonePlus is split at the longest dialling
        /// code of the country list that starts the number.
        /// </summary>
        public string FullPhone
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Phone))
                    return string.Format("{0}-{1}", CountryCode?.TrimStart('+'), Phone);
                var digits = fullPhonePlus?.TrimStart('+');
                if (string.IsNullOrEmpty(digits))
                    return null;
                var cc = CountryCodeJson.GetAllCountryCode.Select(c => c.sPhoneCode)
                    .Where(c => c != "0" && digits.StartsWith(c)).OrderByDescending(c => c.Length).FirstOrDefault();
                return cc == null ? digits : string.Format("{0}-{1}", cc, digits.Substring(cc.Length));
            }
        }
    }
}
