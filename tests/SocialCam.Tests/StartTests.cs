/*
 * Runs a TestPhone through text commands and checks the printed screen for the two start paths: a
 * phone with no stored owner, and one built with an owner.
 */
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// The start: the splash, then MainActivity on the phone shows the login page to a new phone and the carousel to a
    /// stored owner.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void NewPhoneShowsSplashThenLogin()
        {
            using (var phone = new TestPhone())
            {
                var screen = phone.Run("show");
                // StartsWith fixes the order: the splash ContentPage must be printed first,
                // followed directly by the login page.
                Assert.StartsWith("== ContentPage ==\n  1  image SocialCam.Images.SocialCam71.png\n  2  label Social Cam\n== LoginVerificationPage ==", screen);
                Assert.Contains("== LoginVerificationPage ==", screen);
                Assert.Contains("entry [] Enter your phone number.", screen);
                // The tap-area line must be followed, on the next line, by a country-flag image.
                Assert.Matches(@"\* tap area StackLayout\n.*image SocialCam\.Images\.CountryFlags\.", screen);
                Assert.DoesNotContain("EXCEPTION", screen);
                // Tapping item 3 must print Albania with its dialing code as a row marked with
                // '>'.
                Assert.Contains("> row SocialCam.Images.CountryFlags.Albania.jpg | Albania (+355)", phone.Run("tap 3"));
            }
        }

        [Fact]
        public void StoredOwnerShowsCarousel()
        {
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5550100")))
            {
                var screen = phone.Run("show");
                // The brackets mark CamView, at index 1, as the current carousel page.
                Assert.Contains("pages: 0 ChatPage | [1 CamView] | 2 GalleryPage | 3 MapPage", screen);
                Assert.Contains("button takePhotoButton (camerabtn)", screen);
                Assert.DoesNotContain("EXCEPTION", screen);
            }
        }
    }
}
