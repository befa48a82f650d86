// Stand-in for Mono.Android's Android.Views, Android.Widget and Android.Util: views with measure and layout, the
// layout inflater (it reads the app's layout file and maps @+id/ names to the ids of its Resource class), the
// texture view that shows the camera's frames, the window and display, and toasts (written to the phone's log).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 0x40000000
    }

    public enum SurfaceOrientation
    {
        Rotation0,
        Rotation90,
        Rotation180,
        Rotation270
    }

    public class View : Java.Lang.Object
    {
        public static class MeasureSpec
        {
            const int ModeMask = unchecked((int)0xC0000000);

            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);

            public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
        }

        int widthSpec, heightSpec;
        internal int Left, Top, Right, Bottom, MeasuredWidth, MeasuredHeight, BackgroundResource;
        internal float X, Y;
        internal ViewGroup Parent;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Resources Resources => Context.Resources;

        internal int Id;

        public ViewStates Visibility { get; set; }

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        public View RootView => Parent == null ? this : Parent.RootView;

        public event EventHandler Click;

        public bool PerformClick()
        {
            var click = Click;
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }

        public void SetBackgroundResource(int resid)
        {
            BackgroundResource = resid;
        }

        public void SetX(float x)
        {
            X = x;
        }

        public void SetY(float y)
        {
            Y = y;
        }

        public T FindViewById<T>(int id) where T : View => Find(id) as T;

        internal virtual View Find(int id) => Id == id ? this : null;

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            widthSpec = widthMeasureSpec;
            heightSpec = heightMeasureSpec;
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        /// <summary>
        /// Measures and lays the view out again at once, with the last specs its parent gave it.
        /// </summary>
        public void RequestLayout()
        {
            if (widthSpec == 0 && heightSpec == 0)
                return;
            Measure(widthSpec, heightSpec);
            Layout(Left, Top, Left + MeasuredWidth, Top + MeasuredHeight);
        }

        public void Layout(int l, int t, int r, int b)
        {
            var changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        public void Draw(Canvas canvas)
        {
            OnDraw(canvas);
        }

        internal virtual void OnDraw(Canvas canvas)
        {
        }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        public void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
        }

        internal override View Find(int id) => base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            foreach (var child in children)
                child.Measure(widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            foreach (var child in children)
                child.Layout(0, 0, child.MeasuredWidth, child.MeasuredHeight);
        }

        internal override void OnDraw(Canvas canvas)
        {
            foreach (var child in children.Where(c => c.Visibility == ViewStates.Visible))
                child.Draw(canvas);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidXml = "http://schemas.android.com/apk/res/android";

        readonly Context context;

        internal LayoutInflater(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Builds the views of the layout file Resources/layout/NAME.axml that the app assembly carries.
        /// </summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var field = Resources.Find("Layout", resource) ?? throw new InvalidOperationException("Resource ID #0x" + resource.ToString("x") + " is no layout");
            var app = field.DeclaringType.DeclaringType;
            using (var stream = app.Assembly.GetManifestResourceStream("Resources/layout/" + field.Name + ".axml"))
            {
                var view = Create(XElement.Load(stream), app);
                if (!attachToRoot)
                    return view;
                root.AddView(view);
                return root;
            }
        }

        View Create(XElement element, Type resource)
        {
            var name = element.Name.LocalName;
            var type = resource.Assembly.GetType(name) ?? typeof(View).Assembly.GetType("Android.Widget." + name);
            var view = (View)Activator.CreateInstance(type, context);
            foreach (var attribute in element.Attributes().Where(a => a.Name.Namespace == AndroidXml))
            {
                switch (attribute.Name.LocalName)
                {
                    case "id":
                        view.Id = Id(resource, "Id", attribute.Value);
                        break;
                    case "background":
                        view.SetBackgroundResource(Id(resource, "Drawable", attribute.Value));
                        break;
                    case "visibility":
                        view.Visibility = Enum.Parse<ViewStates>(attribute.Value, true);
                        break;
                }
            }
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Create(child, resource));
            return view;
        }

        static int Id(Type resource, string kind, string reference) =>
            (int)resource.GetNestedType(kind).GetField(reference.Substring(reference.IndexOf('/') + 1)).GetValue(null);
    }

    /// <summary>
    /// Shows the frames that the camera streams to its SurfaceTexture. The texture is there once the view is laid
    /// out with a size, as when Android first draws it.
    /// </summary>
    public class TextureView : View
    {
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);

            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);

            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);

            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }

        int surfaceWidth, surfaceHeight;
        internal Matrix Transform;

        public TextureView(Context context) : base(context)
        {
        }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        public SurfaceTexture SurfaceTexture { get; private set; }

        /// <summary>
        /// The frame shown now, at the buffer size; null before the camera streams to the texture.
        /// </summary>
        public Bitmap Bitmap => SurfaceTexture?.Frame();

        public void SetTransform(Matrix transform)
        {
            Transform = transform;
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (Width == 0 || Height == 0 || (Width == surfaceWidth && Height == surfaceHeight))
                return;
            surfaceWidth = Width;
            surfaceHeight = Height;
            if (SurfaceTexture == null)
            {
                SurfaceTexture = new SurfaceTexture(Width, Height);
                SurfaceTextureListener?.OnSurfaceTextureAvailable(SurfaceTexture, Width, Height);
            }
            else
                SurfaceTextureListener?.OnSurfaceTextureSizeChanged(SurfaceTexture, Width, Height);
        }

        internal override void OnDraw(Canvas canvas)
        {
            using (var frame = Bitmap)
                canvas.DrawBitmap(frame, Left, Top, Width, Height);
        }
    }

    public class Surface : Java.Lang.Object
    {
        internal readonly SurfaceTexture Texture;

        public Surface(SurfaceTexture surfaceTexture)
        {
            Texture = surfaceTexture;
        }
    }

    public class Display : Java.Lang.Object
    {
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    /// <summary>
    /// The activity's window; its decor view fills the phone's screen.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            DecorView = new Android.Widget.FrameLayout(context);
            DecorView.Layout(0, 0, Phone.ScreenWidth, Phone.ScreenHeight);
        }

        public View DecorView { get; }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class Button : Android.Views.View
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast : Java.Lang.Object
    {
        Toast(string text) : base(text)
        {
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show()
        {
            Phone.Write("TOAST", ToString());
        }
    }
}

namespace Android.Util
{
    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    public enum DisplayMetricsDensity
    {
        Xxhigh = 480
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public DisplayMetricsDensity DensityDpi => (DisplayMetricsDensity)Phone.Dpi;
    }
}
