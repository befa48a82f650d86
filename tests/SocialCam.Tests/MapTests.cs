/*
 * Tests the map page and location sharing between phones through the TestPhone commands. Phone
 * builds one phone with an owner, a GPS position and a single contact, and Friends pairs two such
 * phones in SocialCamGrp and waits until the first sees the second. Broadcast has the second phone
 * share its live location with the first. Element numbers come from CameraTests.Find, with After
 * taking the next number for a list row's tap target. Again restarts a phone from its kept files,
 * and RemoteClickTests reuses Friends for the remote camera trigger.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// The map page (MapPage on the map renderer), the near-by friends and the location broadcast between two phones
    /// in one group.
    /// </summary>
    public class MapTests
    {
        internal static string Find(string screen, string text) => CameraTests.Find(screen, text);

        /// <summary>
        /// The number of the first element that can be tapped after the text, such as a list row's.
        /// </summary>
        internal static string After(string screen, string text) => (int.Parse(CameraTests.Find(screen, text, "")) + 1).ToString();

        /// <summary>
        /// A phone of the owner "+1 phone" whose GPS is at lat,lon, with the friend in its contacts, its folder prepared
        /// further by more.
        /// </summary>
        static TestPhone Phone(string name, string phone, string lat, string lon, string friend, string friendPhone, Action<string> more = null)
        {
            // The owner setup runs first; phone.json and contacts.json are written after it, and
            // more runs last so it can add to them or replace them.
            return new TestPhone(folder =>
            {
                TestPhone.Owner(name, phone)(folder);
                File.WriteAllText(Path.Combine(folder, "phone.json"), "{\"latitude\":\"" + lat + "\",\"longitude\":\"" + lon + "\"}");
                // The friend's number is stored with +1 in front, so his row reads "+1" like the
                // owner's.
                File.WriteAllText(Path.Combine(folder, "contacts.json"), "[{\"display_name\":\"" + friend + "\",\"data4\":\"+1" + friendPhone + "\"}]");
                more?.Invoke(folder);
            });
        }

        /// <summary>
        /// Ann and Bob, each the other's contact, both in the group SocialCamGrp: Ann has seen Bob appear.
        /// </summary>
        internal static (TestPhone Ann, TestPhone Bob) Friends(string ann, string bob, Action<string> moreAnn = null, Action<string> moreBob = null)
        {
            // Bob stands 0.05 degrees north and 0.05 degrees west of Ann, about 7 km away.
            var a = Phone("Ann", ann, "40.7", "-74", "Bob Lee", bob, moreAnn);
            var b = Phone("Bob", bob, "40.75", "-74.05", "Ann Lee", ann, moreBob);
            // Each phone answers its own group question before the wait for the other.
            foreach (var phone in new[] { a, b })
            {
                phone.RunUntil("show", "Add Group: SocialCamGrp");
                phone.Run("answer Yes");
            }
            // Waiting for Ann's toast makes sure both are listed before the test begins; the
            // caller disposes both phones.
            Assert.Contains("TOAST: Bob appeared.", a.RunUntil("show", "Bob appeared."));
            return (a, b);
        }

        /// <summary>
        /// Bob, on his map, broadcasts his location to Ann and closes the popup; returns what he saw once Ann views it.
        /// </summary>
        static string Broadcast(TestPhone bob)
        {
            // Bob waits for his map, opens the broadcast popup, and marks Ann's row by tapping the
            // element after it. The second Broadcast tap starts the broadcast, and the wait ends
            // once Ann counts as a viewer.
            var screen = bob.RunUntil("page 3", "label Broadcast");
            screen = bob.Run("tap " + Find(screen, "label Broadcast"));
            screen = bob.Run("tap " + After(screen, "row Ann Lee | +1"));
            screen = bob.RunUntil("tap " + Find(screen, "label Broadcast"), "Viewer: [1]");
            // The screen with the viewer count is joined with the one after Cancel, so callers can
            // check both.
            return screen + bob.Run("tap " + Find(screen, "label Cancel"));
        }

        [Fact]
        public void MapShowsMeWhereMyGpsIs()
        {
            using (var phone = Phone("Ann", "5556000", "40.7", "-74", "Bob Lee", "5556001"))
            {
                // The map centre and the owner's marker start at the GPS position from phone.json,
                // and the gps command moves both.
                var screen = phone.RunUntil("page 3", "(currentLocation) 40.7,-74");
                Assert.Contains("map Hybrid at 40.7,-74 zoom 15\n      marker  (currentLocation) 40.7,-74", screen);
                screen = phone.RunUntil("gps 40.71 -74.01", "(currentLocation) 40.71,-74.01");
                Assert.Contains("map Hybrid at 40.71,-74.01 zoom 15", screen);
            }
        }

        [Fact]
        public void CenterBringsTheMapBackToMeAndKeepsFollowing()
        {
            using (var phone = Phone("Ann", "5556002", "40.7", "-74", "Bob Lee", "5556003"))
            {
                var screen = phone.RunUntil("page 3", "(currentLocation) 40.7,-74");
                // Typed coordinates and Go To first move the map away from the owner.
                screen = phone.Run("type " + CameraTests.Find(screen, "search location", "entry") + " 48.85,2.35");
                screen = phone.Run("tap " + Find(screen, "button Go To"));
                Assert.Contains("map Hybrid at 48.85,2.35", screen);
                // The owner starts out selected: the tap centres the map on him, and it follows him on.
                screen = phone.Run("tap " + Find(screen, "centerlocation.png"));
                Assert.Contains("map Hybrid at 40.7,-74 zoom 15", screen);
                Assert.Contains("map Hybrid at 40.71,-74.01 zoom 15", phone.Run("gps 40.71 -74.01"));
            }
        }

        [Fact]
        public void GoToMovesTheMapToTheAddressFound()
        {
            using (var phone = Phone("Ann", "5556004", "40.7", "-74", "Bob Lee", "5556005"))
            {
                phone.RunUntil("page 3", "(currentLocation) 40.7,-74");
                phone.Run("type 1 nowhere");
                // An unknown place leaves the map where it was; coordinates move it, at zoom 15.
                Assert.Contains("map Hybrid at 40.7,-74", phone.Run("tap 2"));
                phone.Run("type 1 48.85,2.35");
                Assert.Contains("map Hybrid at 48.85,2.35 zoom 15", phone.Run("tap 2"));
            }
        }

        [Fact]
        public void ZoomAndMapTypeChangeTheMap()
        {
            using (var phone = Phone("Ann", "5556006", "40.7", "-74", "Bob Lee", "5556007"))
            {
                var screen = phone.RunUntil("page 3", "(currentLocation) 40.7,-74");
                // Setting the stepper to 12 zooms the map and is kept in the preferences as Zoom.
                screen = phone.Run("type " + CameraTests.Find(screen, "stepper 15", "stepper") + " 12");
                Assert.Contains("map Hybrid at 40.7,-74 zoom 12", screen);
                Assert.Contains("label 12", screen);
                // Street and Hybrid switch the map type back and forth.
                screen = phone.Run("tap " + Find(screen, "label Street"));
                Assert.Contains("map Street", screen);
                Assert.Contains("map Hybrid", phone.Run("tap " + Find(screen, "label Hybrid")));
                Assert.Contains("\"Zoom\":12.0", phone.Prefs);
            }
        }

        [Fact]
        public void NearByFriendsAppearAndDisappear()
        {
            // Each phone lists the other once Friends returns; Bob's row on Ann's screen shows
            // ---.
            var (ann, bob) = Friends("5556010", "5556011");
            using (ann)
            using (bob)
            {
                var screen = ann.Run("show");
                Assert.Contains("label NearBy Friend(1)", screen);
                Assert.Contains("row Bob | ---", screen);
                screen = bob.Run("show");
                Assert.Contains("label NearBy Friend(1)", screen);
                // Near By off hides Bob from the users of his groups, on shows him again.
                bob.Run("toggle " + CameraTests.Find(screen, "Near By", "switch"));
                Assert.Contains("label No Friend", ann.RunUntil("show", "Bob disappeared."));
                // Bob answers ACK, and the switch number is read again from the screen that
                // follows.
                screen = bob.Run("answer ACK");
                bob.Run("toggle " + CameraTests.Find(screen, "Near By", "switch"));
                Assert.Contains("label NearBy Friend(1)", ann.RunUntil("show", "Bob appeared."));
                // Leaving the app takes Bob off Ann's list as well.
                bob.Run("back");
                Assert.Contains("ACTIVITY: finish", bob.Run("back"));
                screen = ann.RunUntil("show", "Bob disappeared.");
                Assert.Contains("TOAST: Bob disappeared.", screen);
                Assert.Contains("label No Friend", screen);
            }
        }

        [Fact]
        public void SelectingAFriendCentersTheMapOnHim()
        {
            var (ann, bob) = Friends("5556012", "5556013");
            using (ann)
            using (bob)
            {
                var screen = ann.RunUntil("page 3", "row Bob");
                // Bob's marker sits at his GPS position. Tapping his row centres the map on him
                // with an info window, his name, a time from today and Unsubscribe.
                Assert.Contains("marker Bob (userLoc) 40.75,-74.05\n", screen);
                screen = ann.Run("tap " + After(screen, "row Bob"));
                Assert.Contains("map Hybrid at 40.75,-74.05 zoom 15\n      marker  (currentLocation) 40.7,-74\n      marker Bob (userLoc) 40.75,-74.05 info", screen);
                Assert.Contains("label Bob\n      [Today ", screen);
                Assert.Contains("label Unsubscribe", screen);
            }
        }

        [Fact]
        public void UnsubscribeFromAFriendGoneFromTheMapLetsHimGo()
        {
            var (ann, bob) = Friends("5556042", "5556043");
            using (ann)
            using (bob)
            {
                var screen = ann.RunUntil("page 3", "row Bob");
                ann.Run("tap " + After(screen, "row Bob"));
                // Her Near By off takes Bob off her map while he is still selected.
                screen = ann.Run("page 1");
                // Ann's Near By switch is on her camera page; turning it off brings up Device
                // Location and then empties her list.
                ann.RunUntil("toggle " + CameraTests.Find(screen, "Near By", "switch"), "Device Location");
                ann.RunUntil("answer ACK", "label No Friend");
                screen = ann.Run("page 3");
                // last keeps only the final map page dump, so an earlier screen showing
                // Unsubscribe does not count.
                Func<string, string> last = s => s.Substring(s.LastIndexOf("== MapPage =="));
                // The wait also ends on "Failed to navigate.", so a failure is reported by the
                // next assert instead of running on.
                screen = ann.RunUntil("tap " + Find(screen, "label Unsubscribe"), s => s.Contains("Failed to navigate.") || !last(s).Contains("label Unsubscribe"));
                Assert.DoesNotContain("Failed to navigate.", screen);
                Assert.DoesNotContain("label Bob", last(screen));
            }
        }

        [Fact]
        public void ChatWithTheSelectedFriend()
        {
            // Ann's preferences already hold a chat with Bob: SocDic lists its key, and the entry
            // under that key names Bob as the contact.
            var (ann, bob) = Friends("5556014", "5556015", TestPhone.Pref("SocDic", "{\"1-5556015\":0}")
                + TestPhone.Pref("1-5556015", "{\"MyInfo\":{\"MyContact\":{\"FirstName\":\"Bob\",\"CountryCode\":\"+1\",\"Phone\":\"5556015\"}},\"ENB\":true,\"LAT\":\"2026-01-01T00:00:00\"}"));
            using (ann)
            using (bob)
            {
                var screen = ann.RunUntil("page 3", "row Bob");
                screen = ann.Run("tap " + After(screen, "row Bob"));
                screen = ann.Run("tap " + Find(screen, "Chat50.png"));
                Assert.Contains("[0 ChatPage]", screen);
                // The stored chat is named by its contact's first name; a chat made fresh uses the
                // address book name, as the next test shows.
                Assert.Contains("label Bob", screen);
            }
        }

        [Fact]
        public void ChatWithANearFriendWithNoChatYetMakesIt()
        {
            var (ann, bob) = Friends("5556034", "5556035");
            using (ann)
            using (bob)
            {
                var screen = ann.RunUntil("page 3", "row Bob");
                screen = ann.Run("tap " + After(screen, "row Bob"));
                // With no stored chat one is made first, so the test waits for the chat page.
                screen = ann.RunUntil("tap " + Find(screen, "Chat50.png"), "[0 ChatPage]");
                Assert.Contains("label Bob Lee", screen);
            }
        }

        [Fact]
        public void UnsubscribeStopsViewingAFriendsBroadcast()
        {
            var (ann, bob) = Friends("5556016", "5556017");
            using (ann)
            using (bob)
            {
                // Ann sees Bob as broadcasting until she unsubscribes. Then Bob's viewer count
                // drops to 0, and her marker for him turns back to userLoc.
                Broadcast(bob);
                var screen = ann.RunUntil("page 3", "marker Bob (userBroadcastLoc)");
                screen = ann.Run("tap " + After(screen, "row Bob"));
                screen = ann.Run("tap " + Find(screen, "label Unsubscribe"));
                Assert.Contains("TOAST: Bob disappeared.", screen);
                Assert.DoesNotContain("label Unsubscribe", screen);
                Assert.Contains("label Viewer: [0]", bob.RunUntil("show", "Viewer: [0]"));
                Assert.Contains("marker Bob (userLoc)", ann.RunUntil("show", "marker Bob (userLoc)"));
                // Bob stops and broadcasts to her again (she is still chosen): she follows him anew.
                screen = bob.RunUntil("tap " + Find(bob.Run("show"), "label Broadcasting"), "BROADCAST OFF.");
                screen = bob.Run("tap " + Find(screen, "label Broadcast"));
                bob.Run("tap " + Find(screen, "label Broadcast"));
                Assert.Contains("marker Bob (userBroadcastLoc)", ann.RunUntil("show", "marker Bob (userBroadcastLoc)"));
            }
        }

        [Fact]
        public void BroadcastGoesLiveToTheChosenFriend()
        {
            var (ann, bob) = Friends("5556018", "5556019");
            using (ann)
            using (bob)
            {
                // Bob's own marker turns from currentLocation to broadcastLocation, and Ann's
                // marker for him follows his later GPS move.
                var screen = Broadcast(bob);
                Assert.Contains("Broadcasting Now", screen);
                Assert.Contains("label Broadcasting", screen);
                Assert.Contains("marker  (broadcastLocation) 40.75,-74.05", screen);
                ann.RunUntil("page 3", "marker Bob (userBroadcastLoc) 40.75,-74.05");
                bob.Run("gps 40.76 -74.06");
                Assert.Contains("marker Bob (userBroadcastLoc) 40.76,-74.06", ann.RunUntil("show", "(userBroadcastLoc) 40.76,-74.06"));
            }
        }

        [Fact]
        public void BroadcastToAFriendNotYetNearIsFollowedOnceHeAppears()
        {
            // Bob starts broadcasting to Ann from his contacts before her phone exists. Once her
            // phone joins the group, her map follows him and his count becomes 1.
            using (var bob = Phone("Bob", "5556028", "40.75", "-74.05", "Ann Lee", "5556029"))
            {
                bob.RunUntil("show", "Add Group: SocialCamGrp");
                bob.Run("answer Yes");
                var screen = bob.RunUntil("page 3", "label Broadcast");
                screen = bob.Run("tap " + Find(screen, "label Broadcast"));
                screen = bob.Run("tap " + After(screen, "row Ann Lee | +1"));
                Assert.Contains("Broadcasting Now", bob.RunUntil("tap " + Find(screen, "label Broadcast"), "Broadcasting Now"));
                using (var ann = Phone("Ann", "5556029", "40.7", "-74", "Bob Lee", "5556028"))
                {
                    ann.RunUntil("show", "Add Group: SocialCamGrp");
                    ann.Run("answer Yes");
                    Assert.Contains("marker Bob (userBroadcastLoc) 40.75,-74.05", ann.RunUntil("page 3", "(userBroadcastLoc)"));
                    Assert.Contains("label Viewer: [1]", bob.RunUntil("show", "Viewer: [1]"));
                }
            }
        }

        /// <summary>
        /// Ann, hidden from Near By, no longer lists Bob: his broadcast to her and its stop are passed over.
        /// </summary>
        [Fact]
        public void BroadcastOfAFriendNoLongerListedIsPassedOver()
        {
            // Ann hides from Near By first, so Bob's start and stop reach a phone that no longer
            // lists him; the wait gives both messages time to arrive.
            var (ann, bob) = Friends("5556046", "5556047");
            using (ann)
            using (bob)
            {
                ann.RunUntil("page 3", "row Bob");
                ann.Run("toggle " + CameraTests.Find(ann.Run("page 1"), "Near By", "switch"));
                Assert.Contains("label No Friend", ann.RunUntil("answer ACK", "label No Friend"));
                var screen = Broadcast(bob);
                bob.RunUntil("tap " + Find(screen, "label Broadcasting"), "BROADCAST OFF.");
                screen = ann.Run("wait 1000") + ann.Run("page 3");
                Assert.DoesNotContain("EXCEPTION", screen);
                Assert.DoesNotContain("marker Bob", screen);
            }
        }

        [Fact]
        public void BroadcastWithTheHubDownIsNotStarted()
        {
            // The network is off for this test only; the finally block turns it back on even when
            // an assert fails.
            AppTests.Network(false);
            try
            {
                using (var bob = Phone("Bob", "5556044", "40.75", "-74.05", "Ann Lee", "5556045"))
                {
                    // Without the hub the map reads Disconnected, and the broadcast steps end in a
                    // connection message with no broadcast started.
                    var screen = bob.RunUntil("page 3", "label Disconnected");
                    screen = bob.Run("tap " + Find(screen, "label Broadcast"));
                    screen = bob.Run("tap " + After(screen, "row Ann Lee | +1"));
                    screen = bob.RunUntil("tap " + Find(screen, "label Broadcast"), "Check your connection.");
                    Assert.Contains("Check your connection.", screen);
                    Assert.DoesNotContain("Broadcasting", screen);
                }
            }
            finally
            {
                AppTests.Network(true);
            }
        }

        [Fact]
        public void BroadcasterSeesViewersNotifiesThemAndStops()
        {
            var (ann, bob) = Friends("5556020", "5556021");
            using (ann)
            using (bob)
            {
                // The viewer list names Ann, and the bell sends her a notification. Stopping gives
                // back Bob's plain marker on his map and the userLoc marker on Ann's.
                var screen = Broadcast(bob);
                screen = bob.Run("tap " + Find(screen, "Viewer: [1]"));
                Assert.Contains("label [Viewer]\n      ➩Ann", screen);
                screen = bob.RunUntil("tap " + Find(screen, "bell32.png"), "NOTIFICATION SENT");
                Assert.Contains("NOTIFICATION SENT", screen);
                ann.RunUntil("page 3", "marker Bob (userBroadcastLoc)");
                screen = bob.RunUntil("tap " + Find(screen, "label Broadcasting"), "BROADCAST OFF.");
                Assert.Contains("label Broadcast\n", screen);
                Assert.Contains("marker  (currentLocation) 40.75,-74.05", screen);
                Assert.Contains("marker Bob (userLoc)", ann.RunUntil("show", "marker Bob (userLoc)"));
            }
        }

        [Fact]
        public void BroadcasterWhoRestartsKeepsHisViewers()
        {
            var (ann, bob) = Friends("5556036", "5556037");
            using (ann)
            {
                // Bob is disposed while broadcasting and then started again from his kept files;
                // the viewer count and the broadcast must come back. Again reads bob.Folder after
                // disposal, so the folder has to outlive the phone.
                using (bob)
                    Broadcast(bob);
                ann.RunUntil("page 3", "marker Bob (userBroadcastLoc)");
                using (var again = Again(bob))
                {
                    Assert.Contains("label Viewer: [1]", again.RunUntil("page 3", "Viewer: [1]"));
                    Assert.Contains("[You are broadcasting your location]", again.RunUntil("gps 40.76 -74.06", "[You are broadcasting your location]"));
                    Assert.Contains("marker Bob (userBroadcastLoc) 40.76,-74.06", ann.RunUntil("show", "(userBroadcastLoc) 40.76,-74.06"));
                }
            }
        }

        /// <summary>
        /// The phone, stopped, starts again with what it kept.
        /// </summary>
        static TestPhone Again(TestPhone phone) => new TestPhone(folder =>
        {
            // shared_prefs must exist before its file is copied into it; File.Copy throws if any
            // source file is missing.
            Directory.CreateDirectory(Path.Combine(folder, "shared_prefs"));
            foreach (var file in new[] { "phone.json", "contacts.json", "shared_prefs/SocialCam.xml" })
                File.Copy(Path.Combine(phone.Folder, file), Path.Combine(folder, file));
        });

        [Fact]
        public void FriendWhoStartsAgainIsGreetedAndSeenLeaving()
        {
            var (ann, bob) = Friends("5556040", "5556041");
            using (ann)
            {
                // Bob is disposed by hand, not in a using block, because Again still needs his
                // folder afterwards.
                bob.Dispose();
                using (var again = Again(bob))
                {
                    Assert.Contains("row Ann", again.RunUntil("page 3", "row Ann"));
                    // The server's bye names Bob's new connection.
                    again.Run("back");
                    // The first back only warns and the second finishes the activity, after which
                    // Ann sees Bob leave.
                    again.Run("back");
                    Assert.Contains("TOAST: Bob disappeared.", ann.RunUntil("show", "Bob disappeared."));
                }
            }
        }

        [Fact]
        public void FriendsRowShowsHowFarHeIs()
        {
            // The 0.05° of latitude is about 5.56 km, and the 0.05° of longitude at 40.7° is about
            // 4.22 km. √(5.56² + 4.22²) ≈ 6.98, shown as 7.0 km.
            var (ann, bob) = Friends("5556038", "5556039");
            using (ann)
            using (bob)
                Assert.Contains("row Bob | 7.0 km", ann.RunUntil("page 3", "row Bob"));
        }

        [Fact]
        public void BroadcastStateFollowsTheServerOnConnect()
        {
            // The stored IsBroadcasting true gives way once the phone connects: the label reads
            // Broadcast, and the preference is written back as false.
            using (var phone = Phone("Ann", "5556022", "40.7", "-74", "Bob Lee", "5556023", TestPhone.Pref("LocPersist", "{\"Zoom\":15.0,\"Radius\":150.0,\"IsBroadcasting\":true}")))
            {
                Assert.Contains("label Broadcast\n", phone.RunUntil("page 3", "label Broadcast\n"));
                Assert.Contains("\"IsBroadcasting\":false", phone.Prefs);
            }
        }

        [Fact]
        public void BackKeyClosesThePopupThenAsksBeforeLeaving()
        {
            using (var phone = Phone("Bob", "5556024", "40.75", "-74.05", "Ann Lee", "5556025"))
            {
                var screen = phone.RunUntil("page 3", "label Broadcast");
                // In the first run the popup closes on the first back; the usual warning and
                // finish follow.
                phone.Run("tap " + Find(screen, "label Broadcast"));
                Assert.DoesNotContain("Select your friends", phone.Run("back"));
                Assert.Contains("TOAST: Press back again to exit.", phone.Run("back"));
                Assert.Contains("ACTIVITY: finish", phone.Run("back"));
            }
            using (var phone = Phone("Bob", "5556026", "40.75", "-74.05", "Ann Lee", "5556027"))
            {
                var screen = phone.RunUntil("page 3", "label Broadcast");
                screen = phone.Run("tap " + Find(screen, "label Broadcast"));
                screen = phone.Run("tap " + After(screen, "row Ann Lee | +1"));
                screen = phone.RunUntil("tap " + Find(screen, "label Broadcast"), "label Broadcasting");
                // While broadcasting, leaving is asked about: No stays in the app and Yes finishes
                // it.
                phone.Run("back");
                Assert.Contains("You are sharing your location.", phone.Run("back"));
                Assert.DoesNotContain("ACTIVITY: finish", phone.Run("answer No"));
                // The model is taken before the finish, so the same instance can be inspected
                // afterwards.
                var model = phone.Model;
                Assert.Contains("ACTIVITY: finish", phone.Run("back") + phone.Run("answer Yes"));
                // The map, left while broadcasting, lets go of the view model's events.
                var type = ((object)model).GetType();
                Assert.Null(type.GetField("OwnerLocationChanged", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
                Assert.Null(type.GetField("OnViewerChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(model));
            }
        }
    }

    /// <summary>
    /// Remote click: a friend in the group triggers this phone's camera while it lets him.
    /// </summary>
    public class RemoteClickTests
    {
        [Fact]
        public void RemoteControlShowsOnTheFriendsRowForItsTime()
        {
            // RemoteTimeInSec of 2 keeps Bob's remote window short, so the test sees it open and
            // close.
            var (ann, bob) = MapTests.Friends("5556030", "5556031", moreBob: TestPhone.Pref("RemoteTimeInSec", "2"));
            using (ann)
            using (bob)
            {
                // RemoteOff.png turns Bob's remote on: his icon changes, and Ann's row for him
                // gains the camera logo. When the time runs out the label reads Remote Click again
                // and the logo is gone.
                var screen = bob.RunUntil("tap " + MapTests.Find(bob.Run("show"), "RemoteOff.png"), "label Remote for ");
                Assert.Contains("image SocialCam.Images.RemoteOn.png", screen);
                Assert.Contains("row Bob | --- | SocialCam.Images.camlogoBorder160.png", ann.RunUntil("show", "camlogoBorder160"));
                Assert.Contains("label Remote Click", bob.RunUntil("show", "label Remote Click"));
                Assert.Contains("row Bob | ---\n", ann.RunUntil("show", "row Bob | ---\n"));
            }
        }

        [Fact]
        public void RemoteClickTakesTheFriendsPicture()
        {
            var (ann, bob) = MapTests.Friends("5556032", "5556033");
            using (ann)
            using (bob)
            {
                // Ann taps the camera logo on Bob's row. Bob's phone then takes the picture, shows
                // the gallery and saves exactly one SOC_ file in DCIM/Camera.
                bob.Run("tap " + MapTests.Find(bob.Run("show"), "RemoteOff.png"));
                var screen = ann.RunUntil("show", "camlogoBorder160");
                Assert.Contains("Sending the Tap", ann.Run("tap " + MapTests.Find(screen, "image SocialCam.Images.camlogoBorder160.png")));
                screen = bob.RunUntil("show", "TOAST: Saved");
                Assert.Contains("== GalleryPage ==", screen);
                Assert.Single(Directory.GetFiles(Path.Combine(bob.Folder, "storage", "DCIM", "Camera"), "SOC_*.jpg"));
            }
        }
    }
}
