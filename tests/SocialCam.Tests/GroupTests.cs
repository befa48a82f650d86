/*
 * End-to-end tests of the group panel that boot one or two phones against the shared hub, drive
 * them with text commands and assert on the screen text they return. Boot makes a phone,
 * optionally on a copy of an earlier phone's folder so its stored settings carry over. Ready opens
 * the panel and answers the start prompt. Do finds an element's number on the screen by regex and
 * runs a command on it. Screens caches each phone's last screen so Do can skip a fresh "show".
 * Each test uses its own phone numbers and group names because the one server lives for the whole
 * run.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SocialCam.Tests
{
    /// <summary>
    /// Groups on the chat page's group panel: the tiles, the Social Camera Group, create, enter, delete or leave, the
    /// form, what the hub pushes and the rejoin after connecting; a group message reaches the other members.
    /// </summary>
    public class GroupTests
    {
        [Fact]
        public void GroupCreatedByAEnteredByBRelaysMessageToA()
        {
            using (var a = Boot("Ann", "5555010"))
            using (var b = Boot("Bob", "5555011"))
            {
                Ready(a, b);
                // Create returns once the tile appears; the tile lists the name, pass key, owner
                // and "In", and the creator gets the Delete icon where a member gets Leave.
                Assert.Matches(@"label Hikers10\n.*label key1\n.*label Ann\n.*label In\n.*\* image SocialCam\.Images\.Delete32\.png", Create(a, "Hikers10"));

                // A wrong key is tried first so the rejection is checked before the right key is
                // typed.
                Enter(b, "Hikers10", "bad");
                Assert.Contains("label Wrong pass key.", Until(b, "show", "Wrong pass key."));
                Do(b, "type", "entry [] Pass key", "key1");
                Do(b, "tap", "button Enter");
                Assert.Matches(@"label Ann\n.*label In\n.*\* image SocialCam\.Images\.Leave32\.png", Until(b, "show", "label In"));

                Do(b, "tap", "label Back");
                // The first Grid tap area after the Hikers10 row opens that group's chat.
                Do(b, "tap", "tap area Grid", after: "row Hikers10");
                Do(b, "type", "editor []", "Hello hikers");
                Do(b, "tap", "image SocialCam.Images.Send50.png");
                Assert.Contains("Message from Bob in Hikers10", Until(a, "show", "Message from Bob"));
                Do(a, "tap", "label Back");
                // The message shows up on the other member's chat as a row of sender and text.
                Assert.Contains("row Bob | Hello hikers |", Do(a, "tap", "tap area Grid", after: "row Hikers10"));
            }
        }

        [Fact]
        public void OwnerDeletesGroupForItsMembers()
        {
            using (var a = Boot("Ann", "5555012"))
            using (var b = Boot("Bob", "5555013"))
            {
                Ready(a, b);
                Create(a, "Climbers12");
                Enter(b, "Climbers12", "key1");
                Until(b, "show", "label In");
                // The after argument picks the Delete icon below this tile's label, not one on
                // another tile.
                Do(a, "tap", "image SocialCam.Images.Delete32.png", after: "label Climbers12");
                // Screens[a] holds the screen that the tap returned, because Do stores it through
                // Run.
                Assert.Contains("? ALERT: Delete Group: Do you want to delete Climbers12?", Screens[a]);
                Assert.Contains("TOAST: Group Climbers12 deleted.", Until(a, "answer Yes", "deleted."));
                Assert.Contains("TOAST: Group Climbers12 deleted.", Until(b, "show", "deleted."));
                // The member's panel drops the group too, not only the owner's.
                Assert.DoesNotContain("Climbers12", Run(b, "show"));
            }
        }

        /// <summary>
        /// The start asks to join; once left (someone else's group is left, not deleted), the panel's button joins.
        /// </summary>
        [Fact]
        public void SocialCameraGroupJoinedFromStartPromptAndButton()
        {
            using (var phone = Boot("Cid", "5555014"))
            {
                Assert.Contains("? ACTION SHEET: Add Group: SocialCamGrp? You share & receive pictures on this group. [No] [Never ask me again.] [Yes]",
                    Until(phone, "show", "ACTION SHEET"));
                Run(phone, "answer Yes");
                // After Yes, the chat page and its group panel are opened to see the joined group.
                Run(phone, "page 0");
                Do(phone, "tap", "label Groups");
                Assert.Matches(@"label SocialCamGrp\n.*label 0000\n.*label IxdeLio\n", Until(phone, "show", "label In"));
                // The Social Camera Group button is not shown while that group is joined.
                Assert.DoesNotContain("button Social Camera Group", Run(phone, "show"));

                // Cid does not own SocialCamGrp, so its tile has Leave; leaving still ends in the
                // "deleted." text that the wait looks for.
                Do(phone, "tap", "image SocialCam.Images.Leave32.png", after: "label SocialCamGrp");
                Until(phone, "answer Yes", "deleted.");
                Do(phone, "tap", "button Social Camera Group");
                Until(phone, "show", "? ALERT: Add Group: SocialCamGrp?");
                Assert.Contains("label SocialCamGrp", Until(phone, "answer Yes", "label In"));
            }
        }

        [Fact]
        public void NeverAskAgainStopsTheStartPrompt()
        {
            string folder;
            using (var phone = Boot("Joe", "5555021"))
            {
                Until(phone, "show", "ACTION SHEET");
                Run(phone, "answer Never ask me again.");
                // Dispose only sends "quit", so the folder stays on disk for the next boot to
                // copy.
                folder = phone.Folder;
            }
            using (var again = Boot("Joe", "5555021", folder))
            {
                Run(again, "page 0");
                Do(again, "tap", "label Groups");
                Until(again, "show", "label You have no any group.");
                // The phone runs 300 ms more and still shows no prompt.
                Assert.DoesNotContain("ACTION SHEET", Run(again, "wait 300"));
            }
        }

        [Fact]
        public void GroupFormClosesOnBlindTapAndBackKey()
        {
            using (var phone = Boot("Dan", "5555015"))
            {
                Run(phone, "page 0");
                Do(phone, "tap", "label Groups");
                Do(phone, "tap", "button Create Group");
                // A tap on the Grid area after Back, outside the form, closes it.
                Assert.DoesNotContain("entry [] Group name", Do(phone, "tap", "tap area Grid", after: "label Back"));
                Do(phone, "tap", "button Enter Group");
                Assert.Contains("* button Enter\n", Until(phone, "show", "entry [] Group name"));
                // The back key closes the form as well, leaving the panel's buttons.
                Assert.DoesNotContain("entry [] Group name", Run(phone, "back"));
                Assert.Contains("button Create Group", Run(phone, "show"));
            }
        }

        /// <summary>
        /// A stored group is rejoined, one deleted meanwhile is dropped, and a phone that stores none gets its groups
        /// from the hub.
        /// </summary>
        [Fact]
        public void GroupsRejoinedAfterConnecting()
        {
            string folder;
            using (var a = Boot("Gus", "5555018"))
            {
                using (var b = Boot("Ivy", "5555019"))
                {
                    Ready(a, b);
                    Create(a, "Stays18");
                    Create(a, "Goes18");
                    Enter(b, "Stays18", "key1");
                    Until(b, "show", "label Stays18");
                    Enter(b, "Goes18", "key1");
                    Until(b, "show", "label Goes18");
                    // The folder is taken while Ivy's phone stores both groups.
                    folder = b.Folder;
                }
                // Goes18 is deleted after Ivy's phone has quit, so only the rejoin can find out.
                Do(a, "tap", "image SocialCam.Images.Delete32.png", after: "label Goes18");
                Until(a, "answer Yes", "deleted.");
            }
            using (var again = Boot("Ivy", "5555019", folder))
            {
                var screen = Run(Ready(again), "show");
                Assert.Matches(@"label Stays18\n.*label key1\n.*label Gus\n.*label In\n", screen);
                Assert.DoesNotContain("Goes18", screen);
            }
            // A phone booted with only the owner stored gets its groups from the hub.
            using (var fresh = Boot("Ivy", "5555019"))
                Assert.Matches(@"label Stays18\n.*label key1\n.*label Gus\n.*label In\n", Until(Ready(fresh), "show", "label In"));
        }

        /// <summary>
        /// The name's length, a name the hub knows, the limit of three groups, and a removed tile's place taken by the
        /// tiles after it, in the order they were added.
        /// </summary>
        [Fact]
        public void GroupCreateRulesAndTileRow()
        {
            using (var phone = Boot("Eve", "5555016"))
            {
                Ready(phone);
                Do(phone, "tap", "button Create Group");
                Do(phone, "type", "entry [] Group name", "Abc");
                Do(phone, "type", "entry [] Pass key", "key1");
                // "Abc" has three characters, one short of the minimum four.
                Assert.Contains("TOAST: The characters cannot be less than four or greater than 12 in group name.", Do(phone, "tap", "button Create"));
                // The name field still holds "Abc"; the lowercase name is expected to count as the
                // existing SocialCamGrp.
                Do(phone, "type", "entry [Abc] Group name", "socialcamgrp");
                Do(phone, "tap", "button Create");
                Assert.Contains("label Group already exists.", Until(phone, "show", "already exists."));
                // Closes the form before creating the tiles.
                Do(phone, "tap", "tap area Grid", after: "label Back");

                Create(phone, "TileOne16");
                Create(phone, "TileTwo16");
                // The third group still gets its tile (see below) and the limit text is shown with
                // it.
                Assert.Contains("You are allowed to enroll into 3 groups only.", Create(phone, "TileThree16"));
                Do(phone, "tap", "image SocialCam.Images.Delete32.png", after: "label TileTwo16");
                Until(phone, "answer Yes", "deleted.");
                var screen = Run(phone, "show");
                Assert.DoesNotContain("label TileTwo16", screen);
                // (?s) lets the dot span lines, so this checks TileOne16 still comes before
                // TileThree16.
                Assert.Matches(@"(?s)label TileOne16.*label TileThree16", screen);
            }
        }

        /// <summary>
        /// The phone of the owner; on a copy of a former phone's folder when one is given.
        /// </summary>
        static TestPhone Boot(string name, string number, string folder = null)
        {
            // Without a folder the owner's settings are written; with one, every file is copied
            // under the same relative path into the new phone's folder before it boots.
            return new TestPhone(folder == null ? TestPhone.Owner(name, number) : copy =>
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(copy, Path.GetRelativePath(folder, file));
                    // Subfolders such as shared_prefs must exist before a file can be copied into
                    // them.
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
            });
        }

        /// <summary>
        /// Opens the group panel of each phone's chat page and waits until the phone is connected (its start then asks
        /// to join the Social Camera Group; that is answered No).
        /// </summary>
        static TestPhone Ready(params TestPhone[] phones)
        {
            // All panels are opened before any prompt is awaited, so the phones connect side by
            // side rather than one after another.
            foreach (var phone in phones)
            {
                Run(phone, "page 0");
                Do(phone, "tap", "label Groups");
            }
            foreach (var phone in phones)
            {
                Assert.Contains("ACTION SHEET: Add Group", Until(phone, "show", "ACTION SHEET"));
                Run(phone, "answer No");
            }
            // Returning the first phone lets a call chain on, as in Run(Ready(again), "show").
            return phones[0];
        }

        static string Create(TestPhone phone, string group)
        {
            Do(phone, "tap", "button Create Group");
            Do(phone, "type", "entry [] Group name", group);
            Do(phone, "type", "entry [] Pass key", "key1");
            Do(phone, "tap", "button Create");
            return Until(phone, "show", "label " + group + "\n");
        }

        static void Enter(TestPhone phone, string group, string key)
        {
            Do(phone, "tap", "button Enter Group");
            Do(phone, "type", "entry [] Group name", group);
            Do(phone, "type", "entry [] Pass key", key);
            Do(phone, "tap", "button Enter");
        }

        /// <summary>
        /// The screen each phone showed last, as long as no command has let it run on since.
        /// </summary>
        static readonly Dictionary<TestPhone, string> Screens = new Dictionary<TestPhone, string>();

        static string Run(TestPhone phone, string command)
        {
            return Screens[phone] = phone.Run(command);
        }

        static string Until(TestPhone phone, string command, string text)
        {
            // RunUntil returns every screen shown while waiting, joined, not one current screen,
            // so the cache is cleared and Do fetches anew.
            Screens.Remove(phone);
            return phone.RunUntil(command, text);
        }

        /// <summary>
        /// Runs the command, with the text, on the element whose screen line reads line (the first after the line that
        /// starts with after, when given), once the phone shows it.
        /// </summary>
        static string Do(TestPhone phone, string command, string line, string text = null, string after = null)
        {
            // A screen line is spaces, the element number, a marker, a space and the text; with
            // after, the match starts at the line beginning with after and lazily takes the first
            // later line equal to line. For "  4  label Climbers12" followed later by "  7  image
            // SocialCam.Images.Delete32.png", the last group is 7.
            var pattern = new Regex(@"(?m)^ *(\d+)[ *>] " + (after == null ? "" : Regex.Escape(after) + @".*\n(?:.*\n)*? *(\d+)[ *>] ") + Regex.Escape(line) + "$");
            // The cached screen is reused only if it already shows the element.
            var screen = Screens.TryGetValue(phone, out var last) && pattern.IsMatch(last) ? last : Run(phone, "show");
            // Polls in 100 ms steps for up to 5 seconds.
            for (var waited = 0; !pattern.IsMatch(screen) && waited < 5000; waited += 100)
                screen = Run(phone, "wait 100");
            var found = pattern.Match(screen);
            Assert.True(found.Success, line + " on\n" + screen);
            // The last group is the target's number both with and without after, since after adds
            // a second capture group; e.g. "tap 7" or "type 3 key1".
            return Run(phone, command + " " + found.Groups[found.Groups.Count - 1].Value + (text == null ? "" : " " + text));
        }
    }
}
