/*
 * Drives the app end to end on TestPhone instances. Each test starts one or two phones, sends them
 * text commands such as show, wait, tap, push, home, open and back, and checks the returned screen
 * dumps, the saved preferences or the server's state. Network swaps HttpClient's process-wide
 * default proxy to cut every phone off from the server or reconnect it, and Dispose puts it back
 * up after each test. Offline builds on Network to start a phone whose hub connection has already
 * failed and stopped retrying. The numbers to tap are looked up in a dump with Number, imported
 * statically from LoginTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using SocialCamServer;
using Xunit;
using static SocialCam.Tests.LoginTests;

namespace SocialCam.Tests
{
    /// <summary>
    /// The app around the pages: push, the hub connection and its banner, going to the background and back, the
    /// in-app messages, moving between pages and leaving the app.
    /// </summary>
    public class AppTests : IDisposable
    {
        /// <summary>
        /// The line of the screen dump that the reconnect tests wait for once the banner is gone.
        /// </summary>
        const string Connected = "  1* label Groups";

        /// <summary>
        /// The phones reach the server through the process's proxy (HTTP_PROXY): down, they reach nothing.
        /// </summary>
        internal static void Network(bool up)
        {
            // DefaultProxy is static, so this cuts off or restores the server for every phone in
            // the process at once, not only for one test's phone.
            HttpClient.DefaultProxy = up ? TestServer.Proxy : new WebProxy("http://127.0.0.1:9");
        }

        /// <summary>
        /// A test that took the network down leaves it up.
        /// </summary>
        public void Dispose()
        {
            // xUnit creates a new instance for each test and calls Dispose after it, even when an
            // assertion has failed, so a later test never starts with the network down.
            Network(true);
        }

        /// <summary>
        /// An owner phone with the hub down until the app has given up its tries, on the chat page.
        /// </summary>
        static TestPhone Offline(string phone)
        {
            // The network goes down before the phone starts, so its very first hub connection
            // already fails.
            Network(false);
            var owner = new TestPhone(TestPhone.Owner("Ann", phone));
            var screen = owner.RunUntil("page 0", "label Disconnected");
            Assert.Contains("label Tap here to connect\n  4  image SocialCam.Images.RefreshHot.png\n  5  label Disconnected", screen);
            // This gives the app's retries phone time to run out, so bringing the network back
            // next does not reconnect the app by itself; the caller's tap or resume has to do it.
            owner.Run("wait 4000");
            Network(true);
            return owner;
        }

        [Fact]
        public void PushIdReachesTheHub()
        {
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5551020")))
            {
                // Polls at most 60 times 200 ms, which is 12 s of phone time, until the saved
                // PushRegId shows NeedToPushUpdate false.
                for (var i = 0; i < 60 && !phone.Prefs.Contains("\"NeedToPushUpdate\":false"); i++)
                    phone.Run("wait 200");
                // Splitting a file that starts with the key gcmRegistrationId and its value X on
                // quote marks gives the pieces {, the key, the colon and X, so index 3 is the
                // first key's value; this works only when the id is the file's first entry.
                var id = File.ReadAllText(Path.Combine(phone.Folder, "phone.json")).Split('"')[3];
                Assert.Contains("<string name=\"PushRegId\">{\"RegId\":\"" + id + "\",\"NeedToPushUpdate\":false}", phone.Prefs);
            }
        }

        [Fact]
        public void PushIdOfTheFirstLoginReachesTheHub()
        {
            using (var phone = new TestPhone(folder =>
                File.WriteAllText(Path.Combine(folder, "phone.json"), "{\"line1Number\": \"+15551030\", \"simCountryIso\": \"us\"}")))
            {
                phone.Run("wait 6000");
                // This is the first-login path: tap Next, accept the dialog, type the name,
                // confirm, and wait for the camera page.
                var screen = phone.RunUntil("tap " + Number(phone.Run("show"), "button Next"), "Type your name.");
                screen = phone.Run("answer ok");
                screen = phone.Run("type " + Number(screen, "Type your name.") + " Ann Lee");
                phone.RunUntil("tap " + Number(screen, "button ✔"), "[1 CamView]");
                for (var i = 0; i < 60 && !phone.Prefs.Contains("\"NeedToPushUpdate\":false"); i++)
                    phone.Run("wait 200");
                // The id is read as the file's last value. The final piece is the closing brace,
                // so [^2] is the quoted value before it, X when the file ends with the key
                // gcmRegistrationId and X.
                var id = File.ReadAllText(Path.Combine(phone.Folder, "phone.json")).Split('"')[^2];
                Assert.Contains("<string name=\"PushRegId\">{\"RegId\":\"" + id + "\",\"NeedToPushUpdate\":false}", phone.Prefs);
            }
        }

        [Fact]
        public void PushMessageIsNotified()
        {
            using (var phone = new TestPhone())
                Assert.Contains("NOTIFICATION: Social Cam: Hello there (Pic)", phone.Run("push message=Hello there msg2=Pic"));
        }

        /// <summary>
        /// Of two notifications the user swipes one away; the next push is shown beside the other.
        /// </summary>
        [Fact]
        public void PushAfterADismissedNotificationKeepsTheOtherShown()
        {
            using (var phone = new TestPhone())
            {
                phone.Run("push message=One");
                phone.Run("push message=Two");
                phone.Run("dismiss One");
                var screen = phone.Run("push message=Three");
                Assert.Contains("^ Social Cam: Two", screen);
                Assert.Contains("^ Social Cam: Three", screen);
            }
        }

        [Fact]
        public void HubAsksForTheOwnersName()
        {
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5551021")))
            {
                // Reads the hub's private static Infos by reflection; the key joins 1-, the phone
                // number and |UserInfo. The loop polls up to 50 times 100 ms, and if the key never
                // arrives, the indexer below throws.
                var infos = (Dictionary<string, string>)typeof(SocialCamHub).GetField("Infos", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                for (var i = 0; i < 50 && !infos.ContainsKey("1-5551021|UserInfo"); i++)
                    phone.Run("wait 100");
                Assert.Equal("Ann", infos["1-5551021|UserInfo"]);
            }
        }

        [Fact]
        public void MessageWhileHiddenIsNotifiedAndWhileShownListed()
        {
            // Each phone's contacts.json lists the other phone's owner, so each can reach the
            // other as a contact.
            using (var ann = new TestPhone(TestPhone.Owner("Ann", "5551022") + (f => File.WriteAllText(Path.Combine(f, "contacts.json"), "[{\"display_name\": \"Bob Ray\", \"data4\": \"+15551023\"}]"))))
            using (var bob = new TestPhone(TestPhone.Owner("Bob", "5551023") + (f => File.WriteAllText(Path.Combine(f, "contacts.json"), "[{\"display_name\": \"Ann Lee\", \"data4\": \"+15551022\"}]"))))
            {
                ann.Run("show");
                var screen = bob.RunUntil("page 0", "ACTION SHEET");
                screen = bob.Run("answer No");
                screen = bob.Run("tap " + Number(bob.Run("tap " + Number(screen, "button Search")), "tap area Grid"));
                screen = bob.Run("type " + Number(screen, "editor []") + " Hi Ann");
                // Ann goes to the background before Bob sends, so the first message must arrive as
                // a system notification with a sound.
                ann.Run("home");
                screen = bob.Run("tap " + Number(screen, "image SocialCam.Images.Send50.png"));
                var shown = ann.RunUntil("show", "NOTIFICATION: SocialCam: Message from Bob");
                Assert.Contains("NOTIFICATION: SocialCam: Message from Bob", shown);
                Assert.Contains("SOUND: Photo_Effect", shown);
                // With Ann back in the foreground, the second message must show as an in-app row
                // and not as a notification.
                ann.Run("open");
                screen = bob.Run("type " + Number(bob.Run("show"), "editor []") + " Hi again");
                bob.Run("tap " + Number(screen, "image SocialCam.Images.Send50.png"));
                shown = ann.RunUntil("show", "> row SocialCam.Images.Noti.message.png | Message from Bob");
                Assert.Contains("> row SocialCam.Images.Noti.message.png | Message from Bob", shown);
                Assert.DoesNotContain("NOTIFICATION", shown);
                Assert.DoesNotContain("Message from Bob", ann.Run("tap " + Number(shown, "tap area Frame")));
                // The player of the first sound was released when the second played.
                GC.Collect();
                // Waiting for finalizers lets an unreleased player log its warning before the next
                // show dump is read.
                GC.WaitForPendingFinalizers();
                Assert.DoesNotContain("finalized without being released", ann.Run("show"));
            }
        }

        [Fact]
        public void HubDownShowsTheBannerAndATapConnects()
        {
            using (var phone = Offline("5551024"))
            {
                // After the tries have run out, the banner is at the top, and item 1 is the tap
                // area that the next line taps.
                var screen = phone.Run("wait 1500");
                Assert.Contains("  1* tap area Frame\n  2  image SocialCam.Images.RefreshHot.png\n  3  label Tap here to connect", screen);
                Assert.Contains(Connected, phone.RunUntil("tap 1", Connected));
            }
        }

        [Fact]
        public void HubBackWithinTheTriesConnectsByItself()
        {
            // The network is down before the phone starts and comes back up while the app is still
            // trying, so no tap is needed.
            Network(false);
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5551025")))
            {
                Assert.Contains("label Disconnected", phone.RunUntil("page 0", "label Disconnected"));
                Network(true);
                Assert.Contains(Connected, phone.RunUntil("show", Connected));
            }
        }

        [Fact]
        public void ResumeConnects()
        {
            using (var phone = Offline("5551026"))
            {
                // Going home keeps the banner, and opening the app again must reconnect without a
                // tap.
                Assert.Contains("label Tap here to connect", phone.Run("home"));
                Assert.Contains(Connected, phone.RunUntil("open", Connected));
            }
        }

        [Fact]
        public void LastPageComesBack()
        {
            // The saved FirstView makes MapPage, page 3, the page shown at start; moving to page 2
            // must store GalleryPage.
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5551027") + TestPhone.Pref("FirstView", "MapPage")))
            {
                Assert.Contains("pages: 0 ChatPage | 1 CamView | 2 GalleryPage | [3 MapPage]", phone.Run("show"));
                phone.Run("page 2");
                Assert.Contains("<string name=\"FirstView\">GalleryPage</string>", phone.Prefs);
            }
        }

        [Fact]
        public void SecondBackLeavesTheApp()
        {
            using (var phone = new TestPhone(TestPhone.Owner("Ann", "5551028")))
            {
                phone.RunUntil("show", "CAMERA");
                Assert.Contains("TOAST: Press back again to exit.", phone.Run("back"));
                var screen = phone.Run("back");
                Assert.Contains("== (no page) ==", screen);
                Assert.Contains("ACTIVITY: finish", screen);
                // Leaving the app must also remove the phone's connection from the server's
                // Transport.Conns.
                Assert.DoesNotContain(Transport.Conns.Values, c => c.Phone == "1-5551028");
            }
        }
    }
}
