/*
 * Drives the camera page of a simulated phone through text commands and checks the screen dumps,
 * the stored preferences and the files written. Each test makes its own phone with Camera, which
 * writes a logged-in owner into the phone's folder and runs until camera 0 reports its settings.
 * The test then finds elements by their number in the dump with Find and sends taps, toggles,
 * swipes and typed values. Each test uses a different phone number, and every phone is disposed by
 * its using block.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// The camera page (CamView and the camera renderer) and its Personalize panel, on a logged-in phone.
    /// </summary>
    public class CameraTests
    {
        /// <summary>
        /// The number of the last shown element that the text is on or after: the nearest line before it, or its own,
        /// that can be tapped (kind "*") or that begins with kind ("switch", "entry", "slider").
        /// </summary>
        internal static string Find(string screen, string text, string kind = "*")
        {
            // Each line of the dump is matched as a number, one mark character and a blank, then
            // the text. For "12* button takePhotoButton (camerabtn)" the groups are "12", "*" and
            // "button takePhotoButton (camerabtn)". Lines that do not match keep a failed Match,
            // so the indexes still line up with the dump.
            var lines = screen.Split('\n').Select(l => Regex.Match(l, @"^ *(\d+)(.) (.*)")).ToList();
            // The walk starts at the last matching line that holds the text and moves up with no
            // lower bound. If the text is absent, FindLastIndex gives -1. If no qualifying line
            // lies above it, the index reaches -1. Either way lines[-1] throws
            // ArgumentOutOfRangeException, which fails the calling test. With kind "switch", text
            // found on a label line returns the nearest switch above that label.
            for (var i = lines.FindLastIndex(l => l.Success && l.Value.Contains(text)); ; i--)
                if (lines[i].Success && (kind == "*" ? lines[i].Groups[2].Value == "*" : lines[i].Groups[3].Value.StartsWith(kind)))
                    return lines[i].Groups[1].Value;
        }

        /// <summary>
        /// A phone of the owner "+1 phone" on the camera page, its folder prepared further by more.
        /// </summary>
        static TestPhone Camera(string phone, out string screen, System.Action<string> more = null)
        {
            // The folder action runs when the phone is made: Owner writes the owner first, so
            // anything more writes comes after the owner's files.
            var camera = new TestPhone(folder =>
            {
                TestPhone.Owner("Cam", phone)(folder);
                more?.Invoke(folder);
            });
            // Waiting for "CAMERA: 0 " makes sure the back camera has reported its settings before
            // any test taps. The screen returned is the one the tests search with Find.
            screen = camera.RunUntil("show", "CAMERA: 0 ");
            return camera;
        }

        [Fact]
        public void LivePreviewRunsOnTheBackCamera()
        {
            using (var phone = Camera("5552000", out var screen))
            {
                // The settings line of camera 0 is checked as reported. The two buttons show their
                // icon names in brackets, camera and flash_off at the start.
                Assert.Contains("CAMERA: 0 HotPixelMode=2 ControlMode=1", screen);
                Assert.Contains("button switchCameraButton (camera)", screen);
                Assert.Contains("button toggleFlashButton (flash_off)", screen);
            }
        }

        [Fact]
        public void TakePictureSavesItAndOpensThePreview()
        {
            using (var phone = Camera("5552001", out var screen))
            {
                // The shutter tap is run until the gallery page opens.
                // PreviewSwitchOffKeepsTheCameraAfterCapture covers the case where the page stays
                // on the camera instead.
                screen = phone.RunUntil("tap " + Find(screen, "takePhotoButton"), "== GalleryPage ==");
                Assert.Contains("TOAST: Saved", screen);
                // Single fails the test unless exactly one SOC_*.jpg file was written under
                // storage/DCIM/Camera of this phone's folder.
                var picture = Directory.GetFiles(Path.Combine(phone.Folder, "storage", "DCIM", "Camera"), "SOC_*.jpg").Single();
                Assert.Contains("MEDIA_SCANNER_SCAN_FILE file://" + picture, screen);
                // The saved file must begin with the two-byte JPEG start-of-image marker, so it
                // holds an encoded picture and not just a name.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(picture).Take(2));
            }
        }

        [Fact]
        public void TapOnThePreviewFocusesThere()
        {
            using (var phone = Camera("5552002", out var screen))
            {
                // The tap goes to the gesture frame over the preview, and the run waits for
                // ControlAfMode=4 in the output. The match then checks the earlier request: a
                // trigger, one rectangle region of weight 0, and ControlAfMode=1.
                screen = phone.RunUntil("tap " + Find(screen, "gesture frame"), "ControlAfMode=4");
                Assert.Matches(@"CAMERA: 0 .*ControlAfTrigger=1 ControlAfRegions=\[Rect\(\d+, \d+ - \d+, \d+\) wt:0\] .*ControlAfMode=1", screen);
            }
        }

        /// <summary>
        /// The threads named "OpenCamera" that the system lists for this process (its phones).
        /// </summary>
        static int CameraThreads() => Directory.GetDirectories("/proc/self/task").Count(task =>
        {
            // comm holds the thread's name with a trailing newline, hence Trim. A thread that ends
            // between the listing and the read makes its file vanish, and the IOException counts
            // it as not a camera thread.
            try { return File.ReadAllText(Path.Combine(task, "comm")).Trim() == "OpenCamera"; }
            catch (IOException) { return false; }
        });

        /// <summary>
        /// Each switch closes the camera and opens the other; the looper thread of the closed one ends.
        /// </summary>
        [Fact]
        public void TorchAndCameraSwitch()
        {
            using (var phone = Camera("5552003", out var screen))
            {
                // This count is the base. After the two switches it must be the same again, which
                // shows that each closed camera's looper thread ended.
                var threads = CameraThreads();
                screen = phone.Run("tap " + Find(screen, "toggleFlashButton"));
                Assert.Contains("button toggleFlashButton (flash_on)", screen);
                // FlashMode=2 is appended to camera 0's settings once the flash button is tapped.
                Assert.Contains("CAMERA: 0 HotPixelMode=2 ControlMode=1 FlashMode=2", screen);
                // Switching runs until camera 1 reports. On that camera the flash button is not
                // shown at all.
                screen = phone.RunUntil("tap " + Find(screen, "switchCameraButton"), "CAMERA: 1 ");
                Assert.Contains("button switchCameraButton (Flip_camera_shadow)", screen);
                Assert.DoesNotContain("toggleFlashButton", screen);
                // Switching back brings the flash button back, but off, so the flash state is not
                // kept across the switch.
                screen = phone.RunUntil("tap " + Find(screen, "switchCameraButton"), "CAMERA: 0 ");
                Assert.Contains("button toggleFlashButton (flash_off)", screen);
                Assert.Equal(threads, CameraThreads());
            }
        }

        /// <summary>
        /// The camera turns itself off once no picture is taken for half a minute; the user turns it on again.
        /// </summary>
        [Fact]
        public void IdleCameraTurnsOffAndTheUserTurnsItOn()
        {
            using (var phone = Camera("5552004", out var screen))
            {
                // The third argument raises the wait to 40000, which leaves room beyond the half
                // minute. The run stops as soon as the turned-off message appears.
                screen = phone.RunUntil("show", "The camera has been turned off.", 40000);
                // Only the part after the last CamView heading is checked, so a shutter button in
                // an earlier dump of the same output does not count.
                Assert.DoesNotContain("takePhotoButton", screen.Substring(screen.LastIndexOf("== CamView ==")));
                Assert.Contains("label Turn on Camera", screen);
                // Tapping the CamOn.png image turns the camera on again, and the run waits until
                // camera 0 reports once more.
                screen = phone.RunUntil("tap " + Find(screen, "CamOn.png"), "CAMERA: 0 ");
                Assert.Contains("button takePhotoButton (camerabtn)", screen);
                Assert.DoesNotContain("The camera has been turned off.", screen);
            }
        }

        [Fact]
        public void SwipeHidesAndShowsTheFriendAndGroupLists()
        {
            using (var phone = Camera("5552005", out var screen))
            {
                Assert.Contains("label Group(s)", screen);
                // Swiping down on the gesture frame hides the lists. The Group(s) label goes, and
                // the line right after the frame becomes the No Friend label.
                screen = phone.Run("swipe " + Find(screen, "gesture frame") + " down");
                Assert.DoesNotContain("label Group(s)", screen);
                Assert.Matches(@"gesture frame\n.*label No Friend", screen);
                screen = phone.Run("swipe " + Find(screen, "gesture frame") + " up");
                Assert.Contains("label Group(s)", screen);
            }
        }

        [Fact]
        public void TapOnAGroupExcludesAndIncludesIt()
        {
            using (var phone = Camera("5552006", out var screen))
            {
                // The question to add SocialCamGrp comes by itself after the start. Yes adds the
                // group, and the run waits for its row.
                phone.RunUntil("show", "Add Group: SocialCamGrp?");
                screen = phone.RunUntil("answer Yes", "> row SocialCamGrp");
                // Find with kind "row" gives the number of the group's row, and the element
                // numbered one after it is tapped. Each such tap flips the group between disabled
                // and enabled.
                screen = phone.Run("tap " + (int.Parse(Find(screen, "row SocialCamGrp", "row")) + 1));
                // A disabled group shows dashes where an enabled one shows the CheckMark32 image.
                Assert.Contains("> row SocialCamGrp | ------------", screen);
                Assert.Contains("Group SocialCamGrp is disabled.", screen);
                screen = phone.Run("tap " + (int.Parse(Find(screen, "row SocialCamGrp", "row")) + 1));
                Assert.Contains("> row SocialCamGrp | SocialCam.Images.CheckMark32.png", screen);
                Assert.Contains("Group SocialCamGrp is enabled.", screen);
            }
        }

        [Fact]
        public void NearBySwitchTurnsLocationSharingOffAndOn()
        {
            using (var phone = Camera("5552007", out var screen))
            {
                // The run waits until the Near By label is shown, and Find then takes the nearest
                // switch above that label.
                screen = phone.RunUntil("show", "Near By");
                screen = phone.Run("toggle " + Find(screen, "Near By", "switch"));
                // Turning sharing off raises an alert and stores AllowedGPS as False in the
                // preferences at once.
                Assert.Contains("ALERT: Device Location: You have stopped location sharing", screen);
                Assert.Contains("<string name=\"AllowedGPS\">False</string>", phone.Prefs);
                screen = phone.Run("answer ACK");
                screen = phone.Run("toggle " + Find(screen, "Near By", "switch"));
                // The line right after the switch is the Near By label, so this match proves that
                // switch is the one turned on.
                Assert.Matches(@"switch on\n.*Near By", screen);
                Assert.Contains("<string name=\"AllowedGPS\">True</string>", phone.Prefs);
            }
        }
        [Fact]
        public void PersonalizeOpensAndCloses()
        {
            using (var phone = Camera("5552008", out var screen))
            {
                // Personalize.png opens the panel and BackIcon.png closes it, leaving the
                // Personalize label on the camera page.
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                Assert.Contains("label Share Image Quality", screen);
                screen = phone.Run("tap " + Find(screen, "BackIcon.png"));
                Assert.DoesNotContain("label Share Image Quality", screen);
                Assert.Contains("label Personalize", screen);
            }
        }

        [Fact]
        public void BackKeyClosesPersonalizeThenWarnsThenLeaves()
        {
            using (var phone = Camera("5552009", out var screen))
            {
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                // The first back only closes the panel, and the second only shows the toast. Only
                // the third back finishes the activity.
                screen = phone.Run("back");
                Assert.DoesNotContain("label Share Image Quality", screen);
                Assert.DoesNotContain("ACTIVITY: finish", screen);
                screen = phone.Run("back");
                Assert.Contains("TOAST: Press back again to exit.", screen);
                Assert.DoesNotContain("ACTIVITY: finish", screen);
                Assert.Contains("ACTIVITY: finish", phone.Run("back"));
            }
        }

        [Fact]
        public void LocationSettingOpensWhileTheDeviceLocationIsOff()
        {
            // The extra folder action writes phone.json with the device location off before the
            // phone starts.
            using (var phone = Camera("5552011", out var screen,
                folder => File.WriteAllText(Path.Combine(folder, "phone.json"), "{\"locationEnabled\":\"false\"}")))
            {
                // Opening Personalize then shows the service-off message in place of the Near By
                // switch.
                screen = phone.RunUntil("tap " + Find(screen, "Personalize.png"), "Service is turned off in this device.");
                Assert.DoesNotContain("Near By", screen);
                screen = phone.Run("tap " + Find(screen, "Location Setting"));
                Assert.Contains("ACTIVITY: start android.settings.LOCATION_SOURCE_SETTINGS", screen);
                var settings = Path.Combine(phone.Folder, "phone.json");
                // The file is edited in the phone's folder while the app runs. Home and then open
                // send the app to the background and back. The run waits for the message that
                // location is allowed for this app, with Near By switched on.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("false", "true"));
                phone.Run("home");
                screen = phone.RunUntil("open", "is allowed for this app.");
                Assert.Matches(@"switch on\n.*Near By", screen);
            }
        }

        /// <summary>
        /// My number and name are shown; the name can't be edited outside debug mode.
        /// </summary>
        [Fact]
        public void PersonalizeShowsMyNumberAndName()
        {
            using (var phone = Camera("5552012", out var screen))
            {
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                // The number is shown as the country code without its plus, a dash and the phone.
                // The name sits in an entry, shown as [Cam].
                Assert.Matches(@"label My Number \n.*label 1-5552012\n.*label Name \n.*entry \[Cam\]", screen);
                // Typing into the name entry is refused, with a message containing "is disabled".
                Assert.Contains("is disabled", phone.Run("type " + Find(screen, "entry [Cam]", "entry") + " Bob"));
            }
        }

        [Fact]
        public void PreviewSwitchOffKeepsTheCameraAfterCapture()
        {
            using (var phone = Camera("5552013", out var screen))
            {
                // The blanks around Preview keep the match on that label, and Find takes the
                // switch above it. Turning it off stores ShowPreview as False.
                screen = phone.Run("toggle " + Find(screen, " Preview ", "switch"));
                Assert.Matches(@"switch off\n.*label  Preview ", screen);
                Assert.Contains("<string name=\"ShowPreview\">False</string>", phone.Prefs);
                screen = phone.RunUntil("tap " + Find(screen, "takePhotoButton"), "TOAST: Saved");
                // In the last page list after the save, one page, CamView, is open, so the capture
                // did not open the gallery.
                Assert.Contains("[1 CamView]", screen.Substring(screen.LastIndexOf("pages:")));
            }
        }

        [Fact]
        public void QualitySliderSetsTheSharedImageQuality()
        {
            using (var phone = Camera("5552014", out var screen))
            {
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                // The slider starts at 34 with the label LOW after it. Typing 85 moves it to 85,
                // shows SAME and stores PicQuality as 85.
                Assert.Matches(@"slider 34\n.*label LOW", screen);
                var slider = Find(screen, "label LOW", "slider");
                screen = phone.Run("type " + slider + " 85");
                Assert.Matches(@"slider 85\n.*label SAME", screen);
                Assert.Contains("<string name=\"PicQuality\">85</string>", phone.Prefs);
                screen = phone.Run("type " + slider + " 20");
                // A typed 20 leaves the slider at 85 and the label at SAME.
                Assert.Matches(@"slider 85\n.*label SAME", screen);
            }
        }

        [Fact]
        public void RemoteClickTimeStaysBetween30And120Seconds()
        {
            using (var phone = Camera("5552015", out var screen))
            {
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                // The entry shows the stored time, which is 30 at the start.
                var entry = Find(screen, "entry [30]", "entry");
                // A typed 200 is shown and stored as 120.
                Assert.Contains("entry [120]", phone.Run("type " + entry + " 200"));
                Assert.Contains("<string name=\"RemoteTimeInSec\">120</string>", phone.Prefs);
                phone.Run("type " + entry + " 10");
                // A typed 10 changes nothing: the stored value stays 120 and does not become 30.
                Assert.Contains("<string name=\"RemoteTimeInSec\">120</string>", phone.Prefs);
                phone.Run("type " + entry + " 45");
                // 45 lies inside the range and is stored as typed.
                Assert.Contains("<string name=\"RemoteTimeInSec\">45</string>", phone.Prefs);
            }
        }

        [Fact]
        public void StorePagesOpen()
        {
            using (var phone = Camera("5552016", out var screen))
            {
                screen = phone.Run("tap " + Find(screen, "Personalize.png"));
                // Each store icon opens a link, and only the start of each address is checked.
                screen = phone.Run("tap " + Find(screen, "IOS_PHONE.png"));
                Assert.Contains("OPEN: https://itunes.apple.com/", screen);
                Assert.Contains("OPEN: https://www.microsoft.com/", phone.Run("tap " + Find(screen, "WINDOWS_PHONE.png")));
            }
        }
    }
}
