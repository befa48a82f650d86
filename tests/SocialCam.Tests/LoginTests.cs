/*
 * Runs the login flow of phones with no owner yet. Each phone's folder gets a contacts.json and,
 * when given, a phone.json with SIM settings. Number looks up element numbers by their text, so
 * taps survive layout changes; a few taps still use fixed numbers on screens that are known. The
 * tests go from the dialling code and number, through the contact lookup, to an SMS code or a
 * plain confirmation, and check the owner written to the preferences.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// The login page of a new phone: the dialling code, the number looked up in the contacts, the SMS code or the
    /// plain confirmation, and the owner it stores.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// A new phone whose address book holds Ann Lee +1 5551000 and whose phone.json holds settings.
        /// </summary>
        static Action<string> NewPhone(string settings) => folder =>
        {
            // The one contact is stored with its full international number, and the tests type
            // only the local part 5551000 under +1.
            File.WriteAllText(Path.Combine(folder, "contacts.json"), "[{\"display_name\": \"Ann Lee\", \"data4\": \"+15551000\"}]");
            // null leaves phone.json out, so the phone has no SIM number or country to prefill.
            if (settings != null)
                File.WriteAllText(Path.Combine(folder, "phone.json"), settings);
        };

        /// <summary>
        /// The number of the screen's first line that holds the text.
        /// </summary>
        internal static string Number(string screen, string text) =>
            Regex.Match(screen, @"^ *(\d+)[* >] [^\n]*" + Regex.Escape(text), RegexOptions.Multiline).Groups[1].Value;

        /// <summary>
        /// Choosing Albania from the list replaces the flag and the code beside the number. No
        /// "&gt;" row remains afterwards, so the list has closed.
        /// </summary>
        [Fact]
        public void CountryListSetsTheDiallingCode()
        {
            using (var phone = new TestPhone(NewPhone(null)))
            {
                Assert.Contains("image SocialCam.Images.CountryFlags.Andorra.jpg\n  5  label +376", phone.Run("show"));
                var screen = phone.Run("select " + Number(phone.Run("tap 3"), "| Albania (+355)"));
                Assert.Contains("image SocialCam.Images.CountryFlags.Albania.jpg\n  5  label +355", screen);
                Assert.DoesNotContain("> row", screen);
            }
        }

        /// <summary>
        /// A Nicaraguan SIM's number is split at Nicaragua's code; the list gives each country its own code.
        /// </summary>
        [Fact]
        public void EachCountryHasItsOwnDiallingCode()
        {
            // line1Number and simCountryIso prefill the entry: the +505 prefix is split off,
            // leaving 88881234.
            using (var phone = new TestPhone(NewPhone("{\"line1Number\": \"+50588881234\", \"simCountryIso\": \"ni\"}")))
            {
                Assert.Contains("label +505\n  6  label Phone Number:\n  7  entry [88881234]", phone.Run("wait 1000"));
                var screen = phone.Run("tap " + Number(phone.Run("show"), "tap area"));
                // Each row must end right after its code, because the expected text includes the
                // newline.
                foreach (var row in new[] { "Anguilla (+1)", "American Samoa (+1)", "Bermuda (+1)", "Bouvet Island (+47)", "Cocos (Keeling) Islands (+61)",
                    "Chrismas Island (+61)", "Guam (+1)", "Guinea-Bissau (+245)", "Cayman Islands (+1)", "Northern Mariana Islands (+1)", "Montserrat (+1)",
                    "Nicaragua (+505)", "French Polynesia (+689)", "Pitcairn (+64)", "Puerto Rico (+1)", "Saint Helena (+290)", "Svalbard And Jan Mayen (+47)",
                    "Swaziland (+268)", "Turks And Caicos Islands (+1)", "United States Minor Outlying Islands (+1)", "Virgin Islands, U.S. (+1)",
                    "Wallis And Futuna (+681)", "Mayotte (+262)" })
                    Assert.Contains("| " + row + "\n", screen);
            }
        }

        /// <summary>
        /// A number found in the contacts shows the contact's name and flag, and a four-digit code
        /// is then sent by SMS. A wrong code is refused before the right one logs the owner in.
        /// </summary>
        [Fact]
        public void FoundContactVerifiedBySmsBecomesTheOwner()
        {
            using (var phone = new TestPhone(NewPhone("{\"line1Number\": \"+15551099\", \"simCountryIso\": \"us\"}")))
            {
                Assert.Contains("label +1\n  6  label Phone Number:\n  7  entry [5551099]", phone.Run("wait 1000"));
                Assert.Contains("9> row Ann", phone.RunUntil("type 7 5551000", "9> row Ann"));
                var screen = phone.RunUntil("tap 8", "Found this contact.");
                Assert.Contains("label Found this contact.\n 11  image SocialCam.Images.CountryFlags.USA.jpg\n 12  label Ann Lee", screen);
                screen = phone.RunUntil("tap " + Number(screen, "button Send Code"), "SMS: to");
                var code = Regex.Match(screen, @"SMS: to \+15551000: (\d{4}) is verification code for Social Cam\.").Groups[1].Value;
                Assert.Contains("ALERT: : Type the code sent to +15551000. [ok]", screen);
                screen = phone.Run("answer ok");
                // The wrong code is certain to differ from the one sent: it is 1111 when the real
                // code is 0000, and 0000 otherwise.
                screen = phone.Run("type " + Number(screen, "Verification Code") + " " + (code == "0000" ? "1111" : "0000"));
                Assert.Contains("ALERT: : The code is wrong. [ok]", phone.Run("tap " + Number(screen, "button Verify")));
                screen = phone.Run("answer ok");
                screen = phone.Run("type " + Number(screen, "Verification Code") + " " + code);
                // The brackets mark the current page, so the new owner lands on the camera.
                Assert.Contains("pages: 0 ChatPage | [1 CamView] | 2 GalleryPage | 3 MapPage", phone.Run("tap " + Number(screen, "button Verify")));
                // The preferences hold the contact's name split into first and last parts, with
                // the number stored apart from its dialling code.
                Assert.Contains("\"FirstName\":\"Ann\",\"LastName\":\"Lee\",\"FullName\":\"Ann Lee\",\"CountryCode\":\"+1\",\"Phone\":\"5551000\"",
                    phone.Prefs);
            }
        }

        /// <summary>
        /// Typing 55510 still lists the contact as a suggestion, but selecting it does not make the
        /// partial number his, so Next does not find the owner.
        /// </summary>
        [Fact]
        public void PickedContactCountsOnlyForItsOwnNumber()
        {
            using (var phone = new TestPhone(NewPhone("{\"line1Number\": \"+15551099\", \"simCountryIso\": \"us\"}")))
            {
                phone.Run("wait 1000");
                var screen = phone.RunUntil("type 7 55510", "9> row Ann");
                screen = phone.Run("select " + Number(screen, "row Ann"));
                screen = phone.RunUntil("tap " + Number(screen, "button Next"), "Cannot find you in your contact book.");
                Assert.Contains("label Cannot find you in your contact book.", screen);
                Assert.DoesNotContain("Found this contact.", screen);
            }
        }

        /// <summary>
        /// 5551002 belongs to no contact, so a name entry is shown. Send Code is refused until a
        /// name is typed, and the name is then stored as first and last name.
        /// </summary>
        [Fact]
        public void NameIsAskedBeforeTheCodeIsSent()
        {
            using (var phone = new TestPhone(NewPhone("{\"line1Number\": \"+15551099\", \"simCountryIso\": \"us\"}")))
            {
                phone.Run("wait 1000");
                var screen = phone.Run("type 7 5551002");
                screen = phone.RunUntil("tap " + Number(screen, "button Next"), "button Send Code");
                screen = phone.Run("tap " + Number(screen, "button Send Code"));
                Assert.Contains("ALERT: : Please type your name. [ok]", screen);
                Assert.DoesNotContain("SMS:", screen);
                screen = phone.Run("answer ok");
                screen = phone.Run("type " + Number(screen, "Type your name.") + " Cy Doe");
                screen = phone.RunUntil("tap " + Number(screen, "button Send Code"), "SMS: to");
                var code = Regex.Match(screen, @"SMS: to \+15551002: (\d{4})").Groups[1].Value;
                screen = phone.Run("answer ok");
                screen = phone.Run("type " + Number(screen, "Verification Code") + " " + code);
                Assert.Contains("[1 CamView]", phone.Run("tap " + Number(screen, "button Verify")));
                Assert.Contains("\"FirstName\":\"Cy\",\"LastName\":\"Doe\"", phone.Prefs);
            }
        }

        [Fact]
        public void UnreadableAddressBookIsSaidOnANewPhone()
        {
            // A lone brace is not valid JSON, so reading the address book fails; the phone shows
            // an alert instead of an exception.
            using (var phone = new TestPhone(folder => File.WriteAllText(Path.Combine(folder, "contacts.json"), "{")))
            {
                var screen = phone.RunUntil("show", "Problem accessing the contact list.");
                Assert.Contains("ALERT: : Problem accessing the contact list.", screen);
                Assert.DoesNotContain("EXCEPTION", screen);
            }
        }

        /// <summary>
        /// With no phone.json there is no SIM number. Next on an empty entry asks for digits, and a
        /// typed number is confirmed with ✔ instead of an SMS code.
        /// </summary>
        [Fact]
        public void PhoneWithoutTelephonyConfirmsTheNumberWithAName()
        {
            using (var phone = new TestPhone(NewPhone(null)))
            {
                phone.Run("show");
                Assert.Contains("ALERT: : Please type your phone number, digits only. [ok]", phone.Run("tap 8"));
                phone.Run("answer ok");
                // On this screen element 4 opens the country list, and United States sets +1.
                phone.Run("select " + Number(phone.Run("tap 4"), "| United States (+1)"));
                phone.Run("type 8 5551001");
                var screen = phone.Run("tap 9");
                Assert.Contains("ALERT: : Is +15551001 your number? [ok]", screen);
                Assert.Contains("label Cannot find you in your contact book.\n 11  entry [] Type your name.", screen);
                Assert.Contains("13* button ❌\n 14* button ✔\n 15  label Note: Make sure the number you typed is yours.", screen);
                Assert.DoesNotContain("Send Code", screen);
                screen = phone.Run("answer ok");
                // ✔ without a name asks for one before the owner is stored.
                Assert.Contains("ALERT: : Please type your name. [ok]", phone.Run("tap " + Number(screen, "button ✔")));
                screen = phone.Run("answer ok");
                screen = phone.Run("type " + Number(screen, "Type your name.") + " Bo Ray");
                Assert.Contains("[1 CamView]", phone.Run("tap " + Number(screen, "button ✔")));
                Assert.Contains("\"FirstName\":\"Bo\",\"LastName\":\"Ray\",\"FullName\":\"Bo Ray\",\"CountryCode\":\"+1\",\"Phone\":\"5551001\"",
                    phone.Prefs);
            }
        }

        /// <summary>
        /// No on the found contact returns to the number entry, with the suggestion still listed.
        /// </summary>
        [Fact]
        public void NoGoesBackToTheNumber()
        {
            using (var phone = new TestPhone(NewPhone("{\"line1Number\": \"+15551099\", \"simCountryIso\": \"us\"}")))
            {
                phone.Run("wait 1000");
                phone.Run("type 7 5551000");
                var screen = phone.Run("tap " + Number(phone.Run("tap 8"), "button No"));
                Assert.DoesNotContain("Found this contact.", screen);
                Assert.Contains("  8* button Next\n  9> row Ann", screen);
            }
        }

        [Fact]
        public void PrivacyPolicyOpens()
        {
            using (var phone = new TestPhone(NewPhone(null)))
            {
                phone.Run("show");
                // Element 9 on the first screen opens the privacy policy page.
                Assert.Contains("OPEN: https://socialcam.example/privacy", phone.Run("tap 9"));
            }
        }
    }
}
