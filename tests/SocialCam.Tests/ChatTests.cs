/*
 * Runs simulated phones that reach each other through the hub and checks, by the screens they
 * print, how messages, receipts, pictures, groups and searches travel between them. Phone writes
 * an owner and an address book into a new phone's folder and brings it to the chat page. Talking
 * pairs two such phones and opens their chat on both sides. Open, Send, Next and Gone are the
 * steps the tests combine, and Find comes from CameraTests. Tests that check threads subscribe to
 * the view model and lock the list their handlers fill.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;
using Xunit;
using static SocialCam.Tests.CameraTests;

namespace SocialCam.Tests
{
    /// <summary>
    /// The chat page and the contact search, on logged-in phones that talk through the hub.
    /// </summary>
    public class ChatTests
    {
        /// <summary>
        /// A phone of the owner "+1 phone" whose address book holds the contacts ("Name=phone", +1 too), on the chat
        /// page once it is connected: the question whether to join SocialCamGrp comes then, and is answered No.
        /// </summary>
        static TestPhone Phone(string firstName, string phone, params string[] contacts)
        {
            // Each "Name=phone" contact becomes a JSON object with the name as display_name and
            // "+1" plus the number as data4. For example, "Bob Brown=5554043" gives
            // {"display_name":"Bob Brown","data4":"+15554043"}.
            var rows = contacts.Select(c => c.Split('=')).Select(c => $"{{\"display_name\":\"{c[0]}\",\"data4\":\"+1{c[1]}\"}}");
            var started = new TestPhone(folder =>
            {
                TestPhone.Owner(firstName, phone)(folder);
                // The rows are joined into one JSON array; with no contacts the file holds [].
                File.WriteAllText(Path.Combine(folder, "contacts.json"), "[" + string.Join(",", rows) + "]");
            });
            // The join question shows as an action sheet once the phone is connected, and the run
            // waits for it. Answering No keeps the phone out of SocialCamGrp before any test step
            // runs.
            started.RunUntil("page 0", "ACTION SHEET");
            started.Run("answer No");
            return started;
        }

        /// <summary>
        /// Ann "+1 ann" and Bob "+1 bob", each in the other's address book, with their chat open on both phones.
        /// </summary>
        static (TestPhone, TestPhone) Talking(string ann, string bob)
        {
            // Both phones are made, and so connected, before any chat opens. The second phone then
            // opens its chat before the first does.
            var phones = (Phone("Ann", ann, "Bob Brown=" + bob), Phone("Bob", bob, "Ann Adams=" + ann));
            Open(phones.Item2, "Ann Adams");
            Open(phones.Item1, "Bob Brown");
            // The caller owns both phones and must dispose them.
            return phones;
        }

        /// <summary>
        /// The number of the first element, after the first line that holds text, whose line holds what.
        /// </summary>
        static string Next(string screen, string text, string what = "* ")
        {
            // The first line holding text is itself skipped, and the search starts on the line
            // after it. The number returned is the first run of digits on the found line, so a
            // following line "8* tap area Frame" with what "tap area Frame" gives 8. If no line
            // holds text, or none after it holds what, First throws and the test fails.
            return Regex.Match(screen.Split('\n').SkipWhile(l => !l.Contains(text)).Skip(1).First(l => l.Contains(what)), @"\d+").Value;
        }

        /// <summary>
        /// Opens the chat with a contact found in the search; returns the screen.
        /// </summary>
        static string Open(TestPhone phone, string name) =>
            phone.Run("tap " + Next(phone.Run("tap " + Find(phone.Run("show"), "button Search")), "row " + name));

        /// <summary>
        /// Types the text into the open chat and taps send; returns the screen.
        /// </summary>
        static string Send(TestPhone phone, string text)
        {
            // The editor is found by its bracketed text, and the text is typed after its element
            // number. The send button is then looked up in the screen returned by the typing.
            var screen = phone.Run("type " + Find(phone.Run("show"), "editor [", "editor") + " " + text);
            return phone.Run("tap " + Find(screen, "Images.Send5"));
        }

        /// <summary>
        /// Runs the phone until its screen no longer shows the text; returns that screen.
        /// </summary>
        static string Gone(TestPhone phone, string text)
        {
            var screen = phone.Run("show");
            // Polls in steps of 100, up to 10000 in all. If the text is still shown after that,
            // the last screen is returned and the caller's assertion fails.
            for (int waited = 0; screen.Contains(text) && waited < 10000; waited += 100)
                screen = phone.Run("wait 100");
            return screen;
        }

        [Fact]
        public void TextReachesThePartnerAndItsReceiptComesBack()
        {
            var (ann, bob) = Talking("5554010", "5554011");
            using (ann)
            using (bob)
            {
                // The sender's own message is shown under Me, and the partner's phone shows it
                // under the name from its address book. The receipt comes back as a Seen row on
                // the sender.
                Assert.Contains("row Me | Hello Bob", Send(ann, "Hello Bob"));
                Assert.Contains("row Ann Adams | Hello Bob", bob.RunUntil("show", "Hello Bob"));
                Assert.Contains("> row Seen", ann.RunUntil("show", "row Seen"));

                // With the chat closed the message is counted unseen, and only delivered.
                Assert.DoesNotContain("Hello Bob", bob.Run("tap " + Find(bob.Run("show"), "button Close")));
                // With the partner's chat closed, the new message raises an unread count of 1 on
                // its row, and the sender only gets Delivered.
                Send(ann, "Later");
                Assert.Contains("> row Ann Adams | 1", bob.RunUntil("show", "> row Ann Adams | 1"));
                Assert.Contains("> row Delivered", ann.RunUntil("show", "row Delivered"));
            }
        }

        /// <summary>
        /// A message that made its chat on the receiver, closed, gets no receipt; opening the chat there tells the
        /// sender it is seen.
        /// </summary>
        [Fact]
        public void OpeningTheChatLaterSendsSeen()
        {
            using (var ann = Phone("Ann", "5554040", "Bob Brown=5554041"))
            using (var bob = Phone("Bob", "5554041", "Ann Adams=5554040"))
            {
                Open(ann, "Bob Brown");
                Send(ann, "Hello Bob");
                // bob never opened this chat, so the message arrives in a new, closed chat with a
                // count of 1, and no Seen goes back.
                var screen = bob.RunUntil("show", "row Ann Adams | 1");
                Assert.DoesNotContain("row Seen", ann.Run("show"));
                // Opening the chat from its row is what sends the Seen receipt.
                bob.Run("tap " + Next(screen, "row Ann Adams"));
                Assert.Contains("> row Seen", ann.RunUntil("show", "row Seen"));
            }
        }

        /// <summary>
        /// A message moves its chat to the top of the list. The list and the chats' on-top flags change on the main
        /// thread, where the move is: the flags' loop beside the move crashed the phone ("Collection was modified").
        /// The flags are watched in the view model, as the screen does not show them.
        /// </summary>
        [Fact]
        public void MessageMovesItsChatUpOnTheMainThread()
        {
            using (var ann = Phone("Ann", "5554042", "Bob Brown=5554043", "Cat Cole=5554044"))
            using (var bob = Phone("Bob", "5554043", "Ann Adams=5554042"))
            {
                Open(ann, "Bob Brown");
                Open(ann, "Cat Cole");
                Open(bob, "Ann Adams");
                // Handlers may run on any thread, so the list is locked on each add and while it
                // is read.
                var threads = new List<string>();
                // The handlers are attached to the chats that exist now, so a chat made later is
                // not watched.
                foreach (INotifyPropertyChanged chat in ann.Model.AllGroupsAndUsers)
                    chat.PropertyChanged += (_, e) =>
                    {
                        // Only changes of IsOnTop are recorded, each with the name of the thread
                        // it runs on.
                        if (e.PropertyName == "IsOnTop")
                            lock (threads)
                                threads.Add(Thread.CurrentThread.Name);
                    };
                Send(bob, "Hi Ann");
                // The pattern needs Bob Brown's row with count 1 above Cat Cole's row, with any
                // number of lines between them.
                var moved = @"row Bob Brown \| 1\n(.*\n)*.*row Cat Cole";
                // This RunUntil takes a predicate and runs until the screen matches it.
                Assert.Matches(moved, ann.RunUntil("show", screen => Regex.IsMatch(screen, moved)));
                lock (threads)
                {
                    // NotEmpty keeps the test from passing when no flag changed at all. Every
                    // recorded change must have run on the thread named main.
                    Assert.NotEmpty(threads);
                    Assert.All(threads, thread => Assert.Equal("main", thread));
                }
            }
        }

        /// <summary>
        /// Send empties the input box and adds the message to the chat on the main thread, where both are bound. The
        /// changes are watched in the view model, as the screen does not show their thread.
        /// </summary>
        [Fact]
        public void SendChangesTheChatOnTheMainThread()
        {
            using (var ann = Phone("Ann", "5554048", "Bob Brown=5554049"))
            {
                Open(ann, "Bob Brown");
                var threads = new List<string>();
                void Note()
                {
                    lock (threads)
                        threads.Add(Thread.CurrentThread.Name);
                }
                ((INotifyPropertyChanged)ann.Model).PropertyChanged += (_, e) =>
                {
                    // A change of TypedMessage, the bound input text, is noted, and so is any
                    // change to the open chat's Activities list.
                    if (e.PropertyName == "TypedMessage")
                        Note();
                };
                ((INotifyCollectionChanged)ann.Model.SelectedEntity.Activities).CollectionChanged += (_, _) => Note();
                Assert.Contains("row Me | Hello Bob", Send(ann, "Hello Bob"));
                lock (threads)
                {
                    // Both the emptied input and the added message count here.
                    Assert.NotEmpty(threads);
                    Assert.All(threads, thread => Assert.Equal("main", thread));
                }
            }
        }

        [Fact]
        public void MessageToAnOfflinePhoneIsDeliveredWhenItConnects()
        {
            using (var ann = Phone("Ann", "5554012", "Cat Cole=5554013"))
            {
                Open(ann, "Cat Cole");
                // The message is sent while no phone with the receiver's number is running.
                Send(ann, "Are you there");
                // The receiver has no contacts, so the chat appears under the sender's first name,
                // Ann, with one unread message. Opening it shows the text.
                using (var cat = Phone("Cat", "5554013"))
                {
                    var screen = cat.RunUntil("show", "row Ann | 1");
                    Assert.Contains("row Ann | Are you there", cat.Run("tap " + Next(screen, "row Ann")));
                }
            }
        }

        [Fact]
        public void TypingShowsOnThePartnersPhoneAndAnEmojiIsSentAtOnce()
        {
            var (ann, bob) = Talking("5554014", "5554015");
            using (ann)
            using (bob)
            {
                // Typing alone, without sending, makes the partner's phone show "is typing...".
                var screen = ann.Run("type " + Find(ann.Run("show"), "editor [", "editor") + " Hi");
                Assert.Contains("is typing...", bob.RunUntil("show", "is typing..."));
                // Tapping the 👍 label appends it to the typed Hi and sends the whole draft at
                // once, with no tap on send.
                Assert.Contains("row Me | Hi👍", ann.RunUntil("tap " + Find(screen, "label 👍"), "row Me | Hi👍"));
                Assert.Contains("Hi👍", bob.RunUntil("show", "Hi👍"));
            }
        }

        [Fact]
        public void MessageOptionsCopyDeleteAndDeleteForEveryone()
        {
            var (ann, bob) = Talking("5554016", "5554017");
            using (ann)
            using (bob)
            {
                Send(ann, "First");
                Send(ann, "Second");
                var screen = bob.RunUntil("show", "Second");

                // The partner's message can't be deleted for everyone.
                screen = bob.Run("tap " + Next(screen, "First", "tap area Frame"));
                Assert.Contains("label Ann Adams: First", screen);
                Assert.DoesNotContain("Delete for everyone", screen);
                // Delete for me removes the message from bob's screen.
                Assert.DoesNotContain("First", bob.Run("tap " + Find(screen, "label Delete for me")));

                screen = ann.Run("tap " + Next(ann.Run("show"), "row Second", "tap area Frame"));
                // Copy puts the message text on the clipboard.
                Assert.Contains("CLIPBOARD: Second", ann.Run("tap " + Find(screen, "label Copy")));
                screen = ann.Run("tap " + Next(ann.Run("show"), "row Second", "tap area Frame"));
                // Delete for everyone removes the row on the sender, and Gone then waits for it to
                // leave the partner's screen as well.
                Assert.DoesNotContain("row Second", ann.Run("tap " + Find(screen, "label Delete for everyone")));
                Assert.DoesNotContain("Second", Gone(bob, "Second"));
            }
        }

        [Fact]
        public void PictureFromTheChatCameraAndALinkOpenOnThePartnersPhone()
        {
            var (ann, bob) = Talking("5554018", "5554019");
            using (ann)
            using (bob)
            {
                // The chat's camera button is run until SymbolCheck shows, and the screen must
                // then hold a label reading exactly 1.
                var screen = ann.RunUntil("tap " + Find(ann.Run("show"), "button Camera"), "SymbolCheck");
                Assert.Contains("label 1\n", screen);
                // Send51 sends the picture, and the sender's row then shows the uploaded address
                // on images-eu.example.
                Assert.Contains("image http://images-eu.example/uploads/", ann.RunUntil("tap " + Find(screen, "Images.Send51"), "image http://images-eu.example/uploads/"));
                // The receiver shows the picture as a file under storage/DCIM with a SOR_ name,
                // and tapping it opens the gallery.
                screen = bob.RunUntil("show", "storage/DCIM/SOR_");
                Assert.Contains("== GalleryPage ==", bob.Run("tap " + Find(screen, "storage/DCIM/SOR_")));

                // Back returns from the gallery to the chat before the link is sent.
                bob.Run("back");
                Send(ann, "see www.example.com/x");
                screen = bob.RunUntil("show", "www.example.com/x");
                Assert.Contains("OPEN: http://www.example.com/x", bob.Run("tap " + Next(screen, "www.example.com/x", "tap area Frame")));
            }
        }

        [Fact]
        public void PictureFromTheChatPickGoesToThePartner()
        {
            var (ann, bob) = Talking("5554045", "5554046");
            using (ann)
            using (bob)
            {
                // A 64 by 64 bitmap is encoded as JPEG at quality 90 and placed in
                // storage/Pictures of ann's folder, where the gallery answer finds it.
                Directory.CreateDirectory(Path.Combine(ann.Folder, "storage", "Pictures"));
                File.WriteAllBytes(Path.Combine(ann.Folder, "storage", "Pictures", "Pick.jpg"), new SKBitmap(64, 64).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
                ann.RunUntil("tap " + Find(ann.Run("show"), "button Pick"), "GALLERY: Select a picture");
                // The gallery question is answered with the path relative to storage, and the run
                // waits until the picture send button shows.
                var screen = ann.RunUntil("answer Pictures/Pick.jpg", "Images.Send51");
                Assert.Contains("label 1\n", screen);
                ann.Run("tap " + Find(screen, "Images.Send51"));
                Assert.Contains("storage/DCIM/SOR_", bob.RunUntil("show", "storage/DCIM/SOR_"));
            }
        }

        [Fact]
        public void SendLocationPutsMyPositionInTheDraft()
        {
            using (var ann = Phone("Ann", "5554020", "Bob Brown=5554021"))
            {
                // gps sets the phone's position before the chat is opened.
                ann.Run("gps 48.8584 2.2945");
                var screen = ann.RunUntil("tap " + Find(Open(ann, "Bob Brown"), "label Send Location"), "#Location#");
                // The draft, not a sent message, holds #Location# followed by latitude and
                // longitude joined by a comma.
                Assert.Contains("editor [#Location#48.8584,2.2945]", screen);
            }
        }

        [Fact]
        public void SenderInAGroupOpensAPrivateChat()
        {
            using (var ann = Phone("Ann", "5554022"))
            using (var bob = Phone("Bob", "5554023"))
            {
                // ann makes the group and bob joins it with the same name and pass key.
                // form.Split(' ')[0] gives Create or Enter, the button that confirms each form.
                foreach (var (phone, form) in new[] { (ann, "Create Group"), (bob, "Enter Group") })
                {
                    var screen = phone.RunUntil("tap " + Find(phone.Run("show"), "label Groups"), "button " + form);
                    screen = phone.RunUntil("tap " + Find(screen, "button " + form), "Pass key");
                    screen = phone.Run("type " + Find(screen, "Group name", "entry") + " J4Members");
                    screen = phone.Run("type " + Find(screen, "Pass key", "entry") + " 4321");
                    screen = phone.RunUntil("tap " + Find(screen, "button " + form.Split(' ')[0]), "row J4Members");
                    // Back leaves the group panel, and the group's row is then tapped to open its
                    // chat.
                    screen = phone.Run("tap " + Find(screen, "label Back"));
                    phone.Run("tap " + Next(screen, "row J4Members"));
                }
                Send(ann, "Hi group");
                var shown = bob.RunUntil("show", "Hi group");
                Assert.Contains("row Ann | Hi group", shown);
                // Tapping the Grid area after the message opens a private chat with its sender:
                // the selected row and the header both read Ann.
                shown = bob.Run("tap " + Next(shown, "Hi group", "tap area Grid"));
                Assert.Contains("> row Ann\n", shown);
                Assert.Contains("label Ann\n", shown);
            }
        }

        [Fact]
        public void ClearRemovesTheConversation()
        {
            using (var ann = Phone("Ann", "5554024", "Bob Brown=5554025"))
            {
                var screen = ann.Run("tap " + Find(Open(ann, "Bob Brown"), "button Clear"));
                Assert.Contains("ALERT: Clear Activity: Do you want to clear Bob Brown? [Yes] [No]", screen);
                Assert.DoesNotContain("Bob Brown", ann.Run("answer Yes"));
            }
        }

        /// <summary>
        /// The stored chats unreadable at the start; once the store is mended (a chat with Dan Dale), Reload shows them.
        /// </summary>
        [Fact]
        public void ReloadAfterTheStoredChatsFailToLoad()
        {
            // The two folder actions are combined with + and run in order: the owner first, then
            // SocDic set to text that cannot be read.
            using (var phone = new TestPhone(TestPhone.Owner("Eve", "5554026") + TestPhone.Pref("SocDic", "{broken")))
            {
                var screen = phone.RunUntil("page 0", "ACTION SHEET");
                Assert.Contains("button Reload", screen);
                // The preferences file is rewritten so that SocDic names one chat, keyed
                // 1-5554047. The next Pref then writes that key's chat, whose contact is Dan Dale.
                File.WriteAllText(Path.Combine(phone.Folder, "shared_prefs", "SocialCam.xml"), phone.Prefs.Replace("{broken", "{\"1-5554047\":0}"));
                TestPhone.Pref("1-5554047", "{\"MyInfo\":{\"MyContact\":{\"FirstName\":\"Dan\",\"LastName\":\"Dale\",\"CountryCode\":\"+1\",\"Phone\":\"5554047\"}},\"ENB\":false,\"LAT\":\"2026-01-01T00:00:00\"}")(phone.Folder);
                // Reload shows its progress text and then the row, and after that the Reload
                // button is gone.
                screen = phone.RunUntil("tap " + Find(screen, "button Reload"), "row Dan Dale");
                Assert.Contains(".....Reloading....", screen);
                Assert.Contains("> row Dan Dale", screen);
                Assert.DoesNotContain("button Reload", phone.Run("show"));
            }
        }

        [Fact]
        public void BackKeyClosesPanelsThenTheChatThenWarnsThenLeaves()
        {
            using (var ann = Phone("Ann", "5554027", "Bob Brown=5554028"))
            {
                ann.RunUntil("tap " + Find(ann.Run("show"), "label Groups"), "button Create Group");
                // Each back closes one thing at a time: the group panel, the search, then the open
                // chat. The next back shows the toast, and the last one finishes the activity.
                Assert.DoesNotContain("button Create Group", ann.Run("back"));
                ann.Run("tap " + Find(ann.Run("show"), "button Search"));
                Assert.DoesNotContain("Search in your contacts", ann.Run("back"));
                Open(ann, "Bob Brown");
                Assert.DoesNotContain("button Close", ann.Run("back"));
                Assert.Contains("TOAST: Press back again to exit.", ann.Run("back"));
                Assert.Contains("ACTIVITY: finish", ann.Run("back"));
            }
        }

        [Fact]
        public void ContactsAreFoundAndAChatStartsWithOneOrWithATypedNumber()
        {
            using (var ann = Phone("Ann", "5554029", "Bob Brown=5554030", "Cat Cole=5554031"))
            {
                var screen = ann.Run("tap " + Find(ann.Run("show"), "button Search"));
                // The search opens listing every contact, with its number as stored, +1 included.
                Assert.Contains("> row Bob Brown | +15554030", screen);
                // Typing Cat filters the list, and tapping that row opens the chat and closes the
                // search.
                screen = ann.Run("type " + Find(screen, "Search in your contacts", "entry") + " Cat");
                Assert.DoesNotContain("Bob Brown", screen);
                screen = ann.Run("tap " + Next(screen, "row Cat Cole"));
                Assert.Contains("label Cat Cole\n", screen);
                Assert.DoesNotContain("Search in your contacts", screen);

                // A number needs more than 7 digits after the country code's dash; the blank before it is trimmed.
                screen = ann.Run("tap " + Find(screen, "button Search"));
                screen = ann.Run("type " + Find(screen, "Search in your contacts", "entry") + " 1-5554032");
                // With 1-5554032, Go leaves the search open, so the entry keeps its number for the
                // next typing.
                Assert.Contains("Search in your contacts", ann.Run("tap " + Find(screen, "button Go")));
                screen = ann.Run("type " + Find(screen, "Search in your contacts", "entry") + " 1- 5554032");
                screen = ann.Run("tap " + Find(screen, "button Go"));
                // With the blank, Go opens a new chat whose header is a SOC_ label.
                Assert.Matches(@"label SOC_\w+\n", screen);
                Assert.DoesNotContain("Search in your contacts", screen);
            }
        }

        [Fact]
        public void AnUnreadableAddressBookIsSaid()
        {
            using (var phone = new TestPhone(folder =>
            {
                TestPhone.Owner("Fay", "5554036")(folder);
                // An address book holding only { cannot be read as JSON, and the phone says so on
                // its screen.
                File.WriteAllText(Path.Combine(folder, "contacts.json"), "{");
            }))
                Assert.Contains("Problem accessing the contact list.", phone.RunUntil("show", "Problem accessing the contact list."));
        }

        [Fact]
        public void BroadcastPopupPicksSeveralContacts()
        {
            using (var ann = Phone("Ann", "5554033", "Bob Brown=5554034", "Cat Cole=5554035"))
            {
                // page 3 switches to that page, where the Broadcast label opens the popup. Each
                // tapped row is added to the label, joined by a comma.
                var screen = ann.Run("tap " + Find(ann.Run("page 3"), "label Broadcast"));
                screen = ann.Run("tap " + Next(screen, "row Bob Brown"));
                screen = ann.Run("tap " + Next(screen, "row Cat Cole"));
                Assert.Contains("label Bob Brown, Cat Cole", screen);
                // Unselect All clears the choice, and Select All puts both contacts back into the
                // label.
                screen = ann.Run("tap " + Find(screen, "button Unselect All"));
                Assert.DoesNotContain("Cat Cole\n", screen);
                Assert.Contains("label Bob Brown, Cat Cole", ann.Run("tap " + Find(screen, "button Select All")));
            }
        }
    }
}
