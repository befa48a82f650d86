/*
 * Drives the gallery through TestPhone instances: each test sends text commands and checks the
 * screen text that comes back, along with stored files and preferences. Tap, Pick and Thumbnails
 * read only the last screen dump, which starts at its "pages:" line, so a result gathered over
 * several screens is judged by its final state. TakePicture and JoinSocialCamGroup bring a phone
 * to a known point. Phones built with Owner carry the preference that the group question was
 * declined, while the others must answer it first. Two-phone tests share through the SocialCam
 * group and read the receiver's storage to follow the picture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// The gallery: the pictures taken on the camera page, browsed, shown full screen and zoomed, set as the profile
    /// picture, shared with the enabled groups, deleted, loaded from the phone's storage; the locked preview after a
    /// capture; the back key.
    /// </summary>
    public class GalleryTests
    {
        /// <summary>
        /// An owner who was asked once about the SocialCam group and said never again.
        /// </summary>
        static Action<string> Owner(string firstName, string phone) =>
            TestPhone.Owner(firstName, phone) + TestPhone.Pref("NeverAskForSocialCamGrp", "True");

        /// <summary>
        /// Taps the nth element of the last screen in screen whose line has the text: itself or the tap area it lies in,
        /// for a list row the tap area of its cell; then lets the phone run until it shows until.
        /// </summary>
        static string Tap(TestPhone phone, string screen, string text, int nth = 0, string until = "")
        {
            // Only the text after the last "pages:" is matched, so the latest screen in an
            // accumulated result counts. Each match splits into the element number, a
            // one-character mark and the text. If "pages:" is missing, LastIndexOf gives -1 and
            // Substring throws.
            var lines = Regex.Matches(screen.Substring(screen.LastIndexOf("pages:")), @"^ *(\d+)(.) (.*)$", RegexOptions.Multiline).ToList();
            // nth counts from zero among the lines that hold the text; with fewer matches
            // ElementAt throws, and the test fails at the tap.
            var at = lines.IndexOf(lines.Where(l => l.Groups[3].Value.Contains(text)).ElementAt(nth));
            // The walk stops on the first line marked "*", the tappable one; a line already marked
            // "*" is tapped itself. A ">" line is a list row whose cell follows it, so the search
            // goes forward; any other line looks back for its tap area. Example: text on " 12
            // label X" below " 10* tap area" steps back to 10.
            for (var step = lines[at].Groups[2].Value == ">" ? 1 : -1; lines[at].Groups[2].Value != "*"; at += step)
                ;
            // The tap uses the number of the line found; until, empty by default, is the text that
            // RunUntil waits for.
            return phone.RunUntil("tap " + lines[at].Groups[1].Value, until);
        }

        /// <summary>
        /// Answers the picture picker; lets the phone run until the gallery shows the number of thumbnails.
        /// </summary>
        static string Pick(TestPhone phone, string choice, int thumbnails) =>
            phone.RunUntil("answer " + choice, screen => Thumbnails(screen) == thumbnails);

        /// <summary>
        /// Counts "image (picture)" in the last screen and subtracts the one match that is not a
        /// thumbnail. With two thumbnails the regex finds three and this returns 2; a screen with
        /// none gives -1.
        /// </summary>
        static int Thumbnails(string screen) =>
            Regex.Matches(screen.Substring(screen.LastIndexOf("pages:")), @"image \(picture\)").Count - 1;

        /// <summary>
        /// Takes a picture on the camera page; the locked preview opens on it. Returns the preview.
        /// </summary>
        static string TakePicture(TestPhone phone)
        {
            // Page 1 is the camera page and tap 1 takes the picture there; the wait ends when
            // BackIcon.png shows the preview.
            phone.Run("page 1");
            return phone.RunUntil("tap 1", "BackIcon.png");
        }

        /// <summary>
        /// Answers the question about the SocialCam group that a new phone asks at start: yes, join it.
        /// </summary>
        static void JoinSocialCamGroup(TestPhone phone)
        {
            // The answer is sent only once the action sheet is on screen.
            phone.RunUntil("show", "ACTION SHEET: Add Group: SocialCamGrp?");
            phone.Run("answer Yes");
        }

        /// <summary>
        /// Lists the .jpg files directly inside the folder under the phone's storage.
        /// Directory.GetFiles does not recurse here, so "DCIM" finds the received pictures without
        /// the captures in DCIM/Camera.
        /// </summary>
        static string[] Pictures(TestPhone phone, string folder = "DCIM/Camera") =>
            Directory.GetFiles(Path.Combine(phone.Folder, "storage", folder), "*.jpg");

        /// <summary>
        /// The capture goes through the group to a second phone. The test compares it byte for byte
        /// with the file in the receiver's DCIM folder, then checks both chats and the receiver's
        /// gallery.
        /// </summary>
        [Fact]
        public void SharedPictureReachesGroupMemberByteForByte()
        {
            using (var ann = new TestPhone(TestPhone.Owner("Ann", "5553010")))
            using (var bob = new TestPhone(TestPhone.Owner("Bob", "5553011")))
            {
                JoinSocialCamGroup(ann);
                JoinSocialCamGroup(bob);
                // Closing the preview with BackIcon leaves the picture unshared, so the gallery
                // starts without "Shared with".
                Tap(ann, TakePicture(ann), "BackIcon");
                var gallery = ann.Run("page 2");
                Assert.DoesNotContain("Shared with", gallery);
                // Share24 is followed by a wait until the group's row is listed under the picture.
                var shared = Tap(ann, gallery, "Share24", until: "row SocialCamGrp");
                Assert.Contains("Shared with....", shared);

                // Bob's phone stores the picture in DCIM under an SOR_ name and hands it to the
                // media scanner; waiting for SOR_ makes sure the file exists before its bytes are
                // read.
                Assert.Contains("MEDIA_SCANNER_SCAN_FILE file://" + bob.Folder + "/storage/DCIM/SOR_", bob.RunUntil("show", "SOR_"));
                Assert.Equal(File.ReadAllBytes(Pictures(ann).Single()), File.ReadAllBytes(Pictures(bob, "DCIM").Single()));
                // On Bob's chat page the group row ends with 1, and his gallery labels the picture
                // with the sender's name.
                Assert.Contains("> row SocialCamGrp | 1", bob.Run("page 0"));
                Assert.Contains("label Ann", bob.Run("page 2"));

                // Tapping the group row under Ann's picture opens the group chat, where her own
                // message (row Me) carries the uploaded picture's address.
                var chat = Tap(ann, ann.Run("show"), "row SocialCamGrp");
                Assert.Contains("[0 ChatPage]", chat);
                Assert.Matches(@"label SocialCamGrp\n(.*\n)*.*> row Me \| .* \| http://images-\w+\.example/uploads/\w+\.jpg", chat);
            }
        }

        /// <summary>
        /// Ann and Bob in the SocialCam group, Bob near Ann and enabled there for sharing.
        /// </summary>
        static (TestPhone, TestPhone) Near(string ann, string bob)
        {
            // The caller owns both phones and must dispose them; the tests deconstruct the tuple
            // into using statements.
            var phones = (new TestPhone(TestPhone.Owner("Ann", ann)), new TestPhone(TestPhone.Owner("Bob", bob)));
            JoinSocialCamGroup(phones.Item1);
            JoinSocialCamGroup(phones.Item2);
            // Ann waits on her camera page until Bob is listed, then taps his row and waits for
            // the confirmation that he is enabled.
            Tap(phones.Item1, phones.Item1.RunUntil("page 1", "row Bob"), "row Bob", until: "Bob is enabled.");
            return phones;
        }

        [Fact]
        public void PictureSharedWithANearbyFriendIsInTheirChat()
        {
            var (ann, bob) = Near("5553100", "5553101");
            using (ann)
            using (bob)
            {
                // Share24 on the preview sends the picture to Bob, who was enabled by Near.
                Tap(ann, TakePicture(ann), "Share24");
                // Bob's row under the shared picture opens Ann's chat with him.
                var chat = Tap(ann, ann.RunUntil("page 2", "row Bob"), "row Bob");
                Assert.Contains("[0 ChatPage]", chat);
                Assert.Matches(@"label Bob\n(.*\n)*.*> row Me \| .* \| http://images-\w+\.example/uploads/\w+\.jpg", chat);
            }
        }

        /// <summary>
        /// The receipt of the picture's message turns the friend's row under it green: Bob's chat with Ann is made by
        /// the first picture, the second's receipt comes back. The colour is read from the view model, as the screen
        /// does not show it.
        /// </summary>
        [Fact]
        public void FriendsReceiptAcknowledgesTheirRow()
        {
            var (ann, bob) = Near("5553102", "5553103");
            using (ann)
            using (bob)
            {
                Tap(ann, TakePicture(ann), "Share24");
                // Waiting until Bob has the first picture makes sure his chat with Ann exists
                // before the second one is sent.
                bob.RunUntil("show", "SOR_");
                Tap(ann, TakePicture(ann), "Share24");
                // The predicate ignores the screen and reads the receivers of the shown picture
                // from the view model through dynamic; it gives false while Bob is not among them.
                Func<string, bool> acknowledged = _ =>
                {
                    foreach (dynamic receiver in ann.Model.CurrentSocialImage.Receivers)
                        if (receiver.Name == "Bob")
                            return receiver.IsAcknowledge;
                    return false;
                };
                // The predicate runs once more after RunUntil returns, so the test fails if the
                // receipt never came.
                Assert.True(acknowledged(ann.RunUntil("page 2", acknowledged)));
            }
        }

        /// <summary>
        /// A picture over the upload limit (1.1 MB) goes out recompressed at the share quality.
        /// </summary>
        [Fact]
        public void LargePictureIsRecompressedForSharing()
        {
            // Random opaque noise compresses badly, so the JPEG at quality 100 is large. The OR
            // sets alpha to 255, and seed 1 gives the same bytes on every run.
            var big = new SKBitmap(1600, 1600);
            var random = new Random(1);
            big.Pixels = Enumerable.Range(0, 1600 * 1600).Select(_ => new SKColor((uint)random.Next() | 0xFF000000)).ToArray();
            var bytes = big.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray();
            // The folder setup runs Owner's setup first, then puts Big.jpg in storage/Pictures,
            // where the picker lists it as Pictures/Big.jpg.
            using (var ann = new TestPhone(folder =>
            {
                TestPhone.Owner("Ann", "5553090")(folder);
                Directory.CreateDirectory(Path.Combine(folder, "storage", "Pictures"));
                File.WriteAllBytes(Path.Combine(folder, "storage", "Pictures", "Big.jpg"), bytes);
            }))
            using (var bob = new TestPhone(TestPhone.Owner("Bob", "5553091")))
            {
                JoinSocialCamGroup(ann);
                JoinSocialCamGroup(bob);
                // The gallery is empty at this point, so picking Big.jpg yields one thumbnail, and
                // Share24 then sends it.
                Tap(ann, ann.Run("page 2"), "Load Picture", until: "GALLERY: Select a picture");
                Tap(ann, Pick(ann, "Pictures/Big.jpg", 1), "Share24");
                // The third argument gives the large upload a longer wait than the other calls
                // get.
                bob.RunUntil("show", "SOR_", 30000);
                var received = File.ReadAllBytes(Pictures(bob, "DCIM").Single());
                // The received file is not empty and strictly smaller than the original, so it was
                // recompressed. A width still of 1600 shows it was not scaled down.
                Assert.InRange(received.Length, 1, bytes.Length - 1);
                Assert.Equal(1600, SKBitmap.Decode(received).Width);
            }
        }

        /// <summary>
        /// Two pictures are taken, the first shared and the second not, so each move shows a
        /// different state; the gallery opens on the unshared one.
        /// </summary>
        [Fact]
        public void BrowseFullScreenAndZoom()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553020")))
            {
                Tap(phone, TakePicture(phone), "Share24");
                Tap(phone, TakePicture(phone), "BackIcon");
                var gallery = phone.Run("page 2");
                Assert.Contains("label Me", gallery);
                Assert.DoesNotContain("Shared with", gallery);
                // The first EnterArrow moves to the shared picture and the second moves back.
                Assert.Contains("Shared with....", gallery = Tap(phone, gallery, "EnterArrow", until: "Shared with...."));
                Assert.DoesNotContain("Shared with", gallery = Tap(phone, gallery, "EnterArrow", 1));
                // nth 2 among the "image (picture)" lines picks the shared picture's thumbnail,
                // and nth 1 picks the unshared one's.
                Assert.Contains("Shared with....", gallery = Tap(phone, gallery, "image (picture)", 2));
                Assert.DoesNotContain("Shared with", gallery = Tap(phone, gallery, "image (picture)", 1));

                // Element 1 toggles full screen: the controls go and come back on the second tap.
                var full = phone.Run("tap 1");
                Assert.DoesNotContain("Share24", full);
                Assert.DoesNotContain("Load Picture", full);
                Assert.Contains("Load Picture", phone.Run("tap 1"));

                // gallery still holds the screen from before full screen, which has no zoom
                // control.
                Assert.DoesNotContain("zoomFit", gallery);
                // A pinch zooms the picture and brings up zoomFit; tapping zoomFit returns to the
                // fitted view, and the control goes.
                var zoomed = phone.Run("pinch 1 2");
                Assert.Contains("zoomFit", zoomed);
                Assert.DoesNotContain("zoomFit", Tap(phone, zoomed, "zoomFit"));
            }
        }

        /// <summary>
        /// The shown picture becomes the profile picture only once uploaded. Before sharing, Yes
        /// only warns; after sharing, its address is shown and saved as ProfilePicStr.
        /// </summary>
        [Fact]
        public void ProfilePictureOnceUploaded()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553030")))
            {
                Tap(phone, TakePicture(phone), "BackIcon");
                // tap area Grid on the gallery asks whether to set the shown picture.
                Assert.Contains("ALERT: Profile Picture: Set this profile picture ? [Yes] [No]", Tap(phone, phone.Run("page 2"), "tap area Grid", until: "ALERT"));
                Assert.Contains("Pic has not uploaded yet.", phone.RunUntil("answer Yes", "Pic has not uploaded yet."));
                Tap(phone, phone.Run("show"), "Share24");
                Tap(phone, phone.RunUntil("show", "Shared with...."), "tap area Grid", until: "ALERT");
                // The address is cut from the screen that shows it, and NotEmpty fails if the
                // pattern did not match.
                var url = Regex.Match(phone.RunUntil("answer Yes", "image http"), @"image (http://images-\w+\.example/uploads/\w+\.jpg)").Groups[1].Value;
                Assert.NotEmpty(url);
                Assert.Contains("\"ProfilePicStr\":\"" + url + "\"", phone.Prefs);
            }
        }

        /// <summary>
        /// A picture received from others, an SOR_ file in DCIM, is deleted at once. The owner's
        /// own capture is asked about first, and No keeps the file.
        /// </summary>
        [Fact]
        public void DeleteAsksForOwnPicturesNotReceivedOnes()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553040")))
            {
                Tap(phone, TakePicture(phone), "BackIcon");
                var own = Pictures(phone).Single();
                // Copying the capture to an SOR_ name in DCIM gives a picture that looks received,
                // with no second phone needed.
                var received = Path.Combine(phone.Folder, "storage", "DCIM", "SOR_20260101_120000_000.jpg");
                File.Copy(own, received);
                Tap(phone, phone.Run("page 2"), "Load Picture", until: "GALLERY: Select a picture");
                // After loading, the received copy is the shown picture, so Delete24 acts on it:
                // no alert, a toast, and the file removed.
                var gallery = Tap(phone, Pick(phone, "DCIM/SOR_20260101_120000_000.jpg", 2), "Delete24", until: "TOAST: Deleted");
                Assert.DoesNotContain("ALERT", gallery);
                Assert.Contains("TOAST: Deleted", gallery);
                Assert.False(File.Exists(received));

                Assert.Contains("ALERT: Delete Image: Do you want to delete this image ? [Yes] [No]", gallery = Tap(phone, gallery, "Delete24", until: "ALERT"));
                Assert.Contains("BackIcon", gallery);
                // No closes the alert and leaves the capture on disk.
                gallery = phone.Run("answer No");
                Assert.DoesNotContain("BackIcon", gallery);
                Assert.True(File.Exists(own));
                Tap(phone, gallery, "Delete24", until: "ALERT");
                gallery = phone.RunUntil("answer Yes", "TOAST: Deleted");
                Assert.Contains("TOAST: Deleted", gallery);
                Assert.False(File.Exists(own));
                // With the last picture deleted, no "image (picture)" element is left on the
                // screen.
                Assert.DoesNotContain("image (picture)", gallery);
            }
        }

        /// <summary>
        /// Beach.jpg holds the same bytes as the capture and is still added, while the capture's
        /// own path is refused. Duplicates are judged by path, not content.
        /// </summary>
        [Fact]
        public void LoadPictureFromStorage()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553050")))
            {
                Tap(phone, TakePicture(phone), "BackIcon");
                // The picker names pictures by their path under storage, so the capture's entry is
                // built the same way.
                var taken = "DCIM/Camera/" + Path.GetFileName(Pictures(phone).Single());
                Directory.CreateDirectory(Path.Combine(phone.Folder, "storage", "Pictures"));
                File.Copy(Pictures(phone).Single(), Path.Combine(phone.Folder, "storage", "Pictures", "Beach.jpg"));
                var gallery = phone.Run("page 2");
                Assert.Equal(1, Thumbnails(gallery));
                // The picker lists each picture in storage, followed by Cancel.
                Assert.Contains("GALLERY: Select a picture [" + taken + "] [Pictures/Beach.jpg] [Cancel]", Tap(phone, gallery, "Load Picture", until: "GALLERY: Select a picture"));
                Assert.Equal(2, Thumbnails(gallery = Pick(phone, "Pictures/Beach.jpg", 2)));
                Tap(phone, gallery, "Load Picture", until: "GALLERY: Select a picture");
                // Choosing the capture's path a second time shows the message and leaves the count
                // at 2.
                gallery = phone.RunUntil("answer " + taken, "This image is already in the list");
                Assert.Contains("This image is already in the list", gallery);
                Assert.Equal(2, Thumbnails(gallery));
            }
        }

        /// <summary>
        /// Removing a thumbnail has no control on the screen (ImageBox never attaches the recognizer that holds its
        /// RemoveCmd), so the test runs the RemoveCmd that the gallery hands to the thumbnail.
        /// </summary>
        [Fact]
        public void RemoveThumbnailKeepsTheFile()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553080")))
            {
                Tap(phone, TakePicture(phone), "BackIcon");
                Tap(phone, TakePicture(phone), "BackIcon");
                Assert.Equal(2, Thumbnails(phone.Run("page 2")));
                // dynamic reaches the view model's members without naming its type; shown is the
                // picture on display.
                dynamic model = phone.Model;
                dynamic shown = model.CurrentSocialImage;
                shown.UI.RemoveCmd.Execute(shown);
                // After removal the first remaining picture becomes the shown one, and both files
                // stay in DCIM/Camera.
                Assert.Equal(1, Thumbnails(phone.RunUntil("show", screen => Thumbnails(screen) == 1)));
                Assert.Same(model.SocialImages[0], model.CurrentSocialImage);
                Assert.Equal(2, Pictures(phone).Length);
            }
        }

        /// <summary>
        /// The preview after a capture sits on the gallery page without Load Picture. BackIcon,
        /// Delete24 and Share24 each close it and return to the camera page.
        /// </summary>
        [Fact]
        public void PreviewAfterCaptureClosesSharesOrDeletes()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553060")))
            {
                var preview = TakePicture(phone);
                Assert.Contains("[2 GalleryPage]", preview);
                Assert.Contains("Delete24", preview);
                Assert.Contains("Share24", preview);
                Assert.DoesNotContain("Load Picture", preview);
                Assert.Contains("[1 CamView]", Tap(phone, preview, "BackIcon"));
                var kept = Pictures(phone).Single();

                // Deleting from the preview removes only the new capture; the earlier one is kept.
                var camera = Tap(phone, TakePicture(phone), "Delete24", until: "TOAST: Deleted");
                Assert.Contains("[1 CamView]", camera);
                Assert.Contains("TOAST: Deleted", camera);
                Assert.Equal(new[] { kept }, Pictures(phone));

                Assert.Contains("[1 CamView]", Tap(phone, TakePicture(phone), "Share24"));
                // The shared capture then appears in the full gallery, which now offers Load
                // Picture.
                var gallery = phone.RunUntil("page 2", "Shared with....");
                Assert.Contains("Shared with....", gallery);
                Assert.Contains("Load Picture", gallery);
            }
        }

        /// <summary>
        /// TakePicture leaves the preview open, and back closes it to the camera page. On the
        /// gallery itself the first back only warns with a toast, and the second finishes the
        /// activity.
        /// </summary>
        [Fact]
        public void BackKeyOnGallery()
        {
            using (var phone = new TestPhone(Owner("Ann", "5553070")))
            {
                TakePicture(phone);
                Assert.Contains("[1 CamView]", phone.Run("back"));
                phone.Run("page 2");
                Assert.Contains("TOAST: Press back again to exit.", phone.Run("back"));
                Assert.Contains("ACTIVITY: finish", phone.Run("back"));
            }
        }
    }
}
