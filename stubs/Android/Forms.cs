// Stand-in for Xamarin.Forms.Platform.Android (not served here; the real Xamarin.Forms core is used): Forms.Init and
// Forms.Context, FormsApplicationActivity.LoadApplication, the renderers' bases, ElementChangedEventArgs,
// ExportRendererAttribute and ColorExtensions. Forms.Init is the Forms platform of the phone: it sets
// Device.PlatformServices (the main thread is the main looper; timers; RuntimePlatform "Android"), Device.Info, the
// system resources and the local notifications (Plugin.LocalNotifications), registers the exported renderers and the
// dependencies, and answers DisplayAlert and DisplayActionSheet through the phone. The back key goes to the shown
// page. LoadApplication shows the app's pages: it lays each shown page out on the phone's screen and creates the
// registered renderer of each of its elements, calling SetElement and then Layout (so OnLayout) with the element's
// size in pixels, on the main looper, as Android does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AColor = Android.Graphics.Color;
using AContext = Android.Content.Context;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        static readonly object alerts = new object();
        static bool initialized;

        public static AContext Context { get; private set; }

        public static void Init(AContext activity, Bundle bundle)
        {
            Context = activity;
            if (initialized)
                return;
            initialized = true;
            // the assemblies of the app, as the APK holds them, so that their renderers and dependencies register
            foreach (var name in activity.GetType().Assembly.GetReferencedAssemblies())
                Assembly.Load(name);
            Device.PlatformServices = new PlatformServices();
            Plugin.LocalNotifications.CrossLocalNotifications.Current = new Plugin.LocalNotifications.LocalNotificationsImplementation();
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(alerts, Page.AlertSignalName, (page, args) =>
                Phone.Ask("ALERT", args.Title, args.Message, new[] { args.Accept, args.Cancel }, choice => args.SetResult(choice == args.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(alerts, Page.ActionSheetSignalName, (page, args) =>
                Phone.Ask("ACTION SHEET", args.Title, null, new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Append(args.Cancel), args.SetResult));
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        /// <summary>
        /// There is no null check here; Xamarin.Forms throws an ArgumentNullException when
        /// application is null.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            Screen.Show(application);
            // OnStart follows OnCreate
            Looper.MainLooper.Post(application.SendStart);
        }

        /// <summary>
        /// The back key goes to the shown page first; the activity finishes when no page handles it.
        /// </summary>
        public override void OnBackPressed()
        {
            if (Application.Current?.MainPage?.SendBackButtonPressed() != true)
                base.OnBackPressed();
        }

        protected internal override void OnPause()
        {
            Application.Current?.SendSleep();
        }

        protected internal override void OnResume()
        {
            Application.Current?.SendResume();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    interface IVisualElementRenderer
    {
        AView View { get; }

        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer() : this(Forms.Context)
        {
        }

        protected VisualElementRenderer(AContext context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        AView IVisualElementRenderer.View => this;

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
        }

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer()
        {
        }

        public FrameRenderer(AContext context) : base(context)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer()
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) => AColor.FromArgb((int)(self.A * 255), (int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255));
    }

    /// <summary>
    /// The app's pages on the phone's screen, with the renderers of their elements.
    /// </summary>
    static class Screen
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>
        /// The native view of the element's renderer, if it has one.
        /// </summary>
        internal static AView NativeView(VisualElement element) => renderers.TryGetValue(element, out var renderer) ? renderer.View : null;

        internal static void Show(Application application)
        {
            application.DescendantAdded += (sender, e) => Looper.MainLooper.Run(() => CreateRenderers(e.Element));
            application.PropertyChanging += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    application.MainPage?.SendDisappearing();
            };
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Looper.MainLooper.Run(() => ShowPage(application.MainPage));
            };
            Looper.MainLooper.Run(() =>
            {
                CreateRenderers(application.MainPage);
                ShowPage(application.MainPage);
            });
        }

        static void ShowPage(Page page)
        {
            if (page == null)
                return;
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            page.SendAppearing();
        }

        static void CreateRenderers(Element root)
        {
            if (root == null)
                return;
            foreach (var element in new[] { root }.Concat(root.Descendants()).OfType<VisualElement>())
            {
                // each element is on the screen now, so Forms measures and lays it out
                element.IsPlatformEnabled = true;
                var type = Registrar.Registered.GetHandlerTypeForObject(element);
                if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type) || renderers.TryGetValue(element, out _))
                    continue;
                var renderer = (IVisualElementRenderer)Activator.CreateInstance(type);
                renderers.Add(element, renderer);
                renderer.SetElement(element);
                void Layout()
                {
                    if (element.Width > 0 && element.Height > 0)
                        renderer.View.Layout(0, 0, (int)(element.Width * Phone.Density), (int)(element.Height * Phone.Density));
                }
                element.SizeChanged += (sender, e) => Looper.MainLooper.Run(Layout);
                Layout();
            }
        }
    }

    sealed class PlatformServices : IPlatformServices
    {
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Always Light here; on Android the theme follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => Phone.Assemblies.ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 18;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorageFile();

        /// <summary>
        /// The phone's screen is text: a view asks for at most 100 x 40 units.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));

        /// <summary>
        /// Only writes the link to the phone's log; on Android the URI is opened with a view intent
        /// in whichever app handles it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Phone.Write("OPEN", uri.ToString());

        public void QuitApplication() => ((global::Android.App.Activity)Forms.Context).Finish();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Looper.MainLooper.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                {
                    lock (timers)
                        timers.Remove(timer);
                    timer.Dispose();
                }
            }));
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        sealed class LooperTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer()
            {
                timer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals()), null, 0, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// The app's files folder in the phone's folder.
        /// </summary>
        sealed class IsolatedStorageFile : IIsolatedStorageFile
        {
            static string PathOf(string path) => Path.Combine(Phone.Folder, "files", path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(PathOf(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(PathOf(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(PathOf(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(PathOf(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(PathOf(path), mode, access, share));
        }
    }

    sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Phone.ScreenWidth, Phone.ScreenHeight);

        public override Size ScaledScreenSize => new Size(Phone.ScreenWidth / ScalingFactor, Phone.ScreenHeight / ScalingFactor);

        public override double ScalingFactor => Phone.Density;
    }

    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// Always an empty dictionary here, so the Device.Styles entries, such as the title and
        /// body styles, are absent, while on Android they hold the platform's text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
