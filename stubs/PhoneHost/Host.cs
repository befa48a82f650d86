// The phone: a stand-in for the Android device that runs SocialCam (shared/DESIGN.md, "stubs/PhoneHost"). It boots the
// app's launcher activity on the phone's main thread (the main looper, with its SynchronizationContext) and shows the
// app's pages as text: after each command, the shown page with its visible elements numbered (* marks what can be
// tapped, > a list row; the buttons of native views too), its open dialogs (? an alert, action sheet or picture
// picker, to answer) and the notifications in the status bar (^), then what the phone's log got since (toasts,
// notifications, SMS, sounds, broadcasts, ...).
// Commands: show, tap N, type N text, toggle N, select N, page N, swipe N up|down, pinch N SCALE, back, home (the app
// goes to the background), open (it comes back), answer TEXT, dismiss TEXT (swipes away a notification), gps LAT LON,
// push key=value ..., wait MS, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using AButton = Android.Widget.Button;
using AView = Android.Views.View;

namespace PhoneHost
{
    /// <summary>
    /// Drives the app on a simulated phone and turns its screen into numbered text. Boot starts a
    /// main looper thread, then creates the launcher activity on it, and every later touch of the
    /// app's state goes through OnMain onto that thread. Render rebuilds the numbered lines on each
    /// call; they hold the targets that tap, type and the other commands address, so numbers are
    /// only valid for the screen last printed. Run performs a command, waits through Settle until
    /// two renders agree, then adds the log entries that are not dialog lines.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// A numbered line of the screen: an element, or a row of a list.
        /// </summary>
        sealed class Line
        {
            public object Target;
            public string Text;
            public char Mark;
        }

        sealed class Row
        {
            public ListView List;
            public Cell Cell;
            public int Index;
        }

        List<Line> lines = new List<Line>();
        int logShown;
        string launcherPage;

        static Activity activity => Phone.Activity;

        static NotificationManager Notifications => (NotificationManager)activity.GetSystemService(Context.NotificationService);

        /// <summary>
        /// Starts the phone on its folder: the main thread, then the app's launcher activity, created there with OnCreate.
        /// Where it starts another activity, the first command shows the launcher's page before that one's.
        /// </summary>
        public static Host Boot(string folder)
        {
            Phone.Folder = folder;
            new Thread(() =>
            {
                Looper.PrepareMainLooper();
                Looper.Loop();
            }) { Name = "main", IsBackground = true }.Start();
            Assembly.Load("SocialCamDroid");
            var launcher = Phone.AppTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return OnMain(() =>
            {
                var activity = Phone.Activity = (Activity)Activator.CreateInstance(launcher);
                // When an activity starts, Android calls onCreate, then onStart and onResume,
                // before the activity is shown; only OnCreate runs here, with null as the saved
                // state that a fresh start gets.
                activity.OnCreate(null);
                var host = new Host();
                if (Phone.Activity != activity)
                    host.launcherPage = host.Render();
                return host;
            });
        }

        static T OnMain<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            if (!done.Task.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("the phone's main thread does not answer");
            return done.Task.Result;
        }

        /// <summary>
        /// Runs one command and returns what the phone shows then.
        /// </summary>
        public string Run(string command)
        {
            var words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? words[1] : "";
            string reply = null;
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                    case "show":
                        break;
                    case "wait":
                        Thread.Sleep(int.Parse(rest));
                        break;
                    case "gps":
                        var position = rest.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        Phone.SetLocation(position[0], position[1]);
                        break;
                    case "quit":
                        Looper.MainLooper.Quit();
                        return "";
                    case "tap":
                    case "type":
                    case "toggle":
                    case "select":
                    case "page":
                    case "swipe":
                    case "pinch":
                    case "back":
                    case "home":
                    case "open":
                    case "answer":
                    case "dismiss":
                    case "push":
                        reply = OnMain(() => Act(words[0], rest));
                        break;
                    default:
                        reply = "unknown command " + words[0];
                        break;
                }
            }
            catch (Exception e)
            {
                reply = e.GetBaseException().Message;
            }
            var screen = Settle();
            var log = Phone.Lines;
            var text = new StringBuilder(launcherPage).Append(reply == null ? "" : "! " + reply + "\n").Append(screen);
            launcherPage = null;
            var dialogs = Phone.Questions.Select(q => q.Line).ToList();
            foreach (var entry in log.Skip(logShown).Where(l => !dialogs.Contains(l)))
                text.AppendLine("  " + string.Join("\n    ", entry.Split('\n').Take(4)));
            logShown = log.Length;
            return text.ToString();
        }

        /// <summary>
        /// The screen once the app has done what the command started: the same twice in a row, 300 ms apart.
        /// </summary>
        string Settle()
        {
            var end = DateTime.Now.AddSeconds(5);
            string screen, state = null, last;
            do
            {
                last = state;
                Thread.Sleep(300);
                screen = OnMain(Render);
                state = screen + Phone.Lines.Length;
            }
            while (state != last && DateTime.Now < end);
            return screen;
        }

        string Act(string verb, string rest)
        {
            if (verb == "back")
                activity.OnBackPressed();
            else if (verb == "home")
                activity.OnPause();
            else if (verb == "open")
                activity.OnResume();
            else if (verb == "answer")
                return Phone.Answer(rest) ? null : "no open question has the choice " + rest;
            else if (verb == "dismiss")
                return Notifications.Dismiss(rest) ? null : "no notification shown has " + rest;
            else if (verb == "push")
                activity.SendBroadcast(Push(rest));
            else if (verb == "page")
            {
                var carousel = Shown(Application.Current.MainPage, page => page is CarouselPage) as CarouselPage ?? throw new InvalidOperationException("no carousel");
                carousel.CurrentPage = carousel.Children[int.Parse(rest)];
            }
            else
            {
                var arguments = rest.Split(' ', 2);
                var n = int.Parse(arguments[0]);
                var target = n > 0 && n <= lines.Count ? lines[n - 1].Target : throw new ArgumentException("no element " + n);
                var text = arguments.Length > 1 ? arguments[1] : "";
                if (target is VisualElement { IsEnabled: false })
                    return n + " is disabled";
                switch (verb, target)
                {
                    case ("tap", Button button):
                        // On Android, a finger on a Forms button raises Pressed and Released
                        // around Clicked; SendClicked raises only Clicked and the button's
                        // command.
                        button.SendClicked();
                        break;
                    case ("tap", AButton button):
                        button.PerformClick();
                        break;
                    case ("tap", GestureFrame frame):
                        // A tap at the frame's centre, in the screen's pixels, as the platform reports it.
                        var scale = (float)activity.Resources.DisplayMetrics.DensityDpi / 160;
                        var centre = new Point(frame.Width / 2, frame.Height / 2);
                        for (Element e = frame; e is VisualElement v && !(e is Page); e = e.Parent)
                            centre = centre.Offset(v.X, v.Y);
                        frame.SendSingleTap(new SocialCam.DataObjects.TapPt { x = (float)centre.X * scale, y = (float)centre.Y * scale });
                        break;
                    case ("tap", View view) when Taps(view).Any():
                        foreach (var tap in Taps(view).ToList())
                            tap.SendTapped(view);
                        break;
                    case ("tap", Row _):
                    case ("select", Row _):
                        var row = (Row)target;
                        row.List.NotifyRowTapped(row.Index, row.Cell);
                        break;
                    case ("type", Entry entry):
                        // A keyboard changes an entry one character at a time, raising TextChanged
                        // for each, and can raise Completed; here the whole text is set in one
                        // change, so TextChanged fires at most once and Completed never fires.
                        entry.Text = text;
                        break;
                    case ("type", Editor editor):
                        editor.Text = text;
                        break;
                    case ("type", Slider slider):
                        slider.Value = double.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case ("type", Stepper stepper):
                        stepper.Value = double.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case ("toggle", Switch toggle):
                        toggle.IsToggled = !toggle.IsToggled;
                        break;
                    case ("swipe", GestureFrame frame):
                        if (text == "up")
                            frame.SendSwipeTop();
                        else
                            frame.SendSwipeDown();
                        break;
                    case ("pinch", View view) when view.GestureRecognizers.OfType<PinchGestureRecognizer>().Any():
                        var origin = new Point(0.5, 0.5);
                        foreach (var pinch in view.GestureRecognizers.OfType<PinchGestureRecognizer>().ToList())
                        {
                            // A real pinch sends many updates between start and end, each scale
                            // relative to the previous one; here a single update carries the whole
                            // scale, about the view's centre as a relative origin.
                            pinch.SendPinchStarted(view, origin);
                            pinch.SendPinch(view, double.Parse(text, CultureInfo.InvariantCulture), origin);
                            pinch.SendPinchEnded(view);
                        }
                        break;
                    default:
                        return "cannot " + verb + " " + n;
                }
            }
            return null;
        }

        /// <summary>
        /// A GCM message with the extras key=value (a word without = goes on with the value before it).
        /// </summary>
        static Intent Push(string extras)
        {
            var values = new List<KeyValuePair<string, string>>();
            foreach (var word in extras.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = word.Split('=', 2);
                if (pair.Length == 2)
                    values.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
                else if (values.Count > 0)
                    values[^1] = new KeyValuePair<string, string>(values[^1].Key, values[^1].Value + " " + word);
            }
            var intent = new Intent(Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE);
            foreach (var value in values)
                intent.PutExtra(value.Key, value.Value);
            return intent;
        }

        static IEnumerable<TapGestureRecognizer> Taps(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

        /// <summary>
        /// The page on the screen: the main page, down through the current pages of its containers, or the first page
        /// on that way that matches.
        /// </summary>
        static Page Shown(Page page, Func<Page, bool> match = null)
        {
            while (page != null && match?.Invoke(page) != true && page is IPageContainer<Page> container)
                page = container.CurrentPage;
            return page;
        }

        string Render()
        {
            lines = new List<Line>();
            var text = new StringBuilder();
            var page = Shown(Application.Current?.MainPage);
            if (Shown(Application.Current?.MainPage, p => p is CarouselPage) is CarouselPage carousel)
                text.AppendLine("pages: " + string.Join(" | ", carousel.Children.Select((p, i) => (p == page ? "[" : "") + i + " " + Title(p) + (p == page ? "]" : ""))));
            text.AppendLine("== " + (page == null ? "(no page)" : Title(page)) + " ==");
            if (page != null)
                Walk(page, null);
            for (int i = 0; i < lines.Count; i++)
                text.AppendLine($"{i + 1,3}{lines[i].Mark} {lines[i].Text.Replace("\n", "\n      ")}");
            foreach (var question in Phone.Questions.Select(q => q.Line))
                text.AppendLine("  ? " + question);
            foreach (var notification in Notifications.Shown)
                text.AppendLine("  ^ " + notification);
            return text.ToString();
        }

        static string Title(Page page) => string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title;

        /// <summary>
        /// Numbers the visible elements under element; inside a list row (texts not null) the texts go to the row, and what
        /// can be tapped there is numbered too.
        /// </summary>
        void Walk(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            var what = Describe(element);
            var tappable = element is Button || element is GestureFrame || (element is View view && Taps(view).Any());
            if (what != null && texts != null)
                texts.Add(what.Substring(what.IndexOf(' ') + 1));
            if ((what != null && texts == null) || tappable)
                lines.Add(new Line { Target = element, Text = what ?? (element is GestureFrame ? "gesture frame" : "tap area " + element.GetType().Name), Mark = tappable ? '*' : ' ' });
            if (element is ListView list)
            {
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < cells.Count; i++)
                {
                    var row = new Line { Target = new Row { List = list, Cell = cells[i], Index = i }, Mark = '>' };
                    lines.Add(row);
                    row.Text = "row " + CellText(cells[i]);
                }
                return;
            }
            if (element is VisualElement shown && Xamarin.Forms.Platform.Android.Screen.NativeView(shown) is AView native)
                WalkNative(native);
            foreach (var child in element.LogicalChildren)
                Walk(child, texts);
        }

        /// <summary>
        /// Numbers the visible buttons of a renderer's native views, by their id and background.
        /// </summary>
        void WalkNative(AView view)
        {
            if (view.Visibility != Android.Views.ViewStates.Visible)
                return;
            if (view is AButton button)
                lines.Add(new Line { Target = button, Text = "button " + Resources.Find("Id", button.Id)?.Name + " (" + Resources.Find("Drawable", button.BackgroundResource)?.Name + ")", Mark = '*' });
            if (view is Android.Views.ViewGroup group)
                foreach (var child in group.Children)
                    WalkNative(child);
        }

        string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell text:
                    return text.Text + (string.IsNullOrEmpty(text.Detail) ? "" : " | " + text.Detail);
                case SwitchCell toggle:
                    return toggle.Text + (toggle.On ? " on" : " off");
                case ViewCell view:
                    var texts = new List<string>();
                    Walk(view.View, texts);
                    return string.Join(" | ", texts);
                default:
                    return cell.GetType().Name;
            }
        }

        static string Describe(Element element)
        {
            switch (element)
            {
                case Label label when !string.IsNullOrWhiteSpace(label.Text ?? label.FormattedText?.ToString()):
                    return "label " + (label.Text ?? label.FormattedText.ToString());
                case Entry entry:
                    return "entry [" + entry.Text + "]" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : " " + entry.Placeholder);
                case Editor editor:
                    return "editor [" + editor.Text + "]";
                case Button button:
                    return "button " + (string.IsNullOrEmpty(button.Text) ? Name(button.ImageSource) : button.Text);
                case Switch toggle:
                    return "switch " + (toggle.IsToggled ? "on" : "off");
                case Slider slider:
                    return "slider " + slider.Value.ToString(CultureInfo.InvariantCulture);
                case Stepper stepper:
                    return "stepper " + stepper.Value.ToString(CultureInfo.InvariantCulture);
                case Image image when image.Source != null:
                    return "image " + Name(image.Source);
                case Xamarin.Forms.Maps.Map map:
                    return "map " + map.MapType + Camera(map);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Where the map's native view looks, then its visible markers (title, icon, position, info window shown), a line
        /// each.
        /// </summary>
        static string Camera(VisualElement element)
        {
            var map = ((Xamarin.Forms.Platform.Android.Screen.NativeView(element) as Android.Views.ViewGroup)?.Children.OfType<Android.Gms.Maps.MapView>().FirstOrDefault())?.Map;
            if (map == null)
                return "";
            string At(Android.Gms.Maps.Model.LatLng p) => string.Format(CultureInfo.InvariantCulture, "{0:0.#####},{1:0.#####}", p.Latitude, p.Longitude);
            var text = new StringBuilder(string.Format(CultureInfo.InvariantCulture, " at {0} zoom {1:0.#}", At(map.CameraPosition.Target), map.CameraPosition.Zoom));
            lock (map.Markers)
                foreach (var marker in map.Markers.Where(m => m.Visible))
                    text.Append("\nmarker " + marker.Title + " (" + marker.Icon + ") " + At(marker.Position) + (marker.InfoWindowShown ? " info" : ""));
            return text.ToString();
        }

        static string Name(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case StreamImageSource stream:
                    return Captured(stream.Stream, 3) ?? "(picture)";
                default:
                    return source?.GetType().Name;
            }
        }

        /// <summary>
        /// An embedded picture (ImageSource.FromResource) keeps its name only in its stream's closure.
        /// </summary>
        static string Captured(Delegate getter, int depth) =>
            getter?.Target == null || depth == 0 ? null : getter.Target.GetType().GetFields()
                .Select(f => f.GetValue(getter.Target))
                .Select(v => v as string ?? (v is Delegate inner ? Captured(inner, depth - 1) : null))
                .FirstOrDefault(v => v != null);
    }
}
