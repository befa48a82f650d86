// Stand-in for Mono.Android's camera API (Android.Hardware, Android.Hardware.Camera2 and .Params): the phone has a
// back camera "0" and a front camera "1". A camera opens, configures a session and streams frames of the buffer
// size to the surfaces of its repeating request; SkiaSharp draws each frame (brighter with the torch on). The
// callbacks come on the handler's thread, as on Android, and each repeating request is written to the phone's log.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Hardware.Camera2.Params;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using SkiaSharp;

namespace Android.Hardware
{
    public enum CameraFacing
    {
        Back,
        Front
    }
}

namespace Android.Hardware.Camera2
{
    public enum CameraTemplate
    {
        Preview = 1
    }

    /// <summary>
    /// No camera error happens on this phone.
    /// </summary>
    public enum CameraError
    {
    }

    public enum ControlAFTrigger
    {
        Idle,
        Start,
        Cancel
    }

    public enum ControlMode
    {
        Auto = 1
    }

    public enum ControlAFMode
    {
        Auto = 1,
        ContinuousPicture = 4
    }

    public enum ControlAEPrecaptureTrigger
    {
        Idle,
        Start
    }

    public enum FlashMode
    {
        Off = 0,
        Torch = 2
    }

    public enum HotPixelMode
    {
        HighQuality = 2
    }

    public class CameraManager : Java.Lang.Object
    {
        static readonly string[] Ids = { "0", "1" };

        internal CameraManager()
        {
        }

        /// <summary>
        /// Always the same two ids, "0" and "1"; on Android the list holds the device's actual
        /// cameras.
        /// </summary>
        public string[] GetCameraIdList() => (string[])Ids.Clone();

        public CameraCharacteristics GetCameraCharacteristics(string cameraId) =>
            Ids.Contains(cameraId) ? new CameraCharacteristics() : throw new ArgumentException("no camera " + cameraId);

        /// <summary>
        /// There is no permission check here; on Android, opening a camera without the CAMERA
        /// permission throws a SecurityException.
        /// </summary>
        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            GetCameraCharacteristics(cameraId);
            var camera = new CameraDevice(cameraId, callback, handler);
            CameraDevice.Post(handler, () => callback.OnOpened(camera));
        }
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object
        {
            internal Key(string name) : base(name)
            {
            }
        }

        public static readonly Key ScalerStreamConfigurationMap = new Key("ScalerStreamConfigurationMap");

        internal CameraCharacteristics()
        {
        }

        public Java.Lang.Object Get(Key key) => key == ScalerStreamConfigurationMap ? new StreamConfigurationMap() : null;
    }

    public class CameraDevice : Java.Lang.Object
    {
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);

            public abstract void OnDisconnected(CameraDevice camera);

            public abstract void OnError(CameraDevice camera, CameraError error);

            public virtual void OnClosed(CameraDevice camera)
            {
            }
        }

        readonly StateCallback callback;
        readonly Handler handler;
        CameraCaptureSession session;
        public string Id { get; }
        internal bool Closed;

        internal CameraDevice(string id, StateCallback callback, Handler handler)
        {
            Id = id;
            this.callback = callback;
            this.handler = handler;
        }

        /// <summary>
        /// Runs the callback on the handler's thread, or on this thread's looper when there is no handler.
        /// </summary>
        internal static void Post(Handler handler, Action callback)
        {
            (handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper)).Post(callback);
        }

        /// <summary>
        /// The template is ignored and the builder starts empty; on Android it starts filled with
        /// the template's default settings.
        /// </summary>
        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType) => new CaptureRequest.Builder();

        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
        {
            if (Closed)
                throw new InvalidOperationException("CameraDevice was already closed");
            // On Android, creating a new session closes the previous one and reports that to its
            // callback; here the old session only stops streaming.
            session?.StopRepeating();
            var created = session = new CameraCaptureSession(this, outputs.ToList());
            Post(handler, () => callback.OnConfigured(created));
        }

        public void Close()
        {
            if (Closed)
                return;
            Closed = true;
            session?.StopRepeating();
            Post(handler, () => callback.OnClosed(this));
        }

        internal SKBitmap Frame(int width, int height, CaptureRequest request)
        {
            var torch = request != null && request.Values.TryGetValue(CaptureRequest.FlashMode, out var mode) && mode.Value is int value && value == (int)FlashMode.Torch;
            var seconds = DateTime.Now.TimeOfDay.TotalSeconds;
            var frame = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(frame))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                var colors = Id == "0" ? new[] { SKColors.SkyBlue, SKColors.DarkGreen } : new[] { SKColors.Beige, SKColors.SaddleBrown };
                paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, height), colors, SKShaderTileMode.Clamp);
                canvas.DrawRect(0, 0, width, height, paint);
                paint.Shader = null;
                paint.Color = torch ? SKColors.White : SKColors.Gold;
                canvas.DrawCircle((float)(width * (0.5 + 0.3 * Math.Sin(seconds))), height / 3f, Math.Min(width, height) / 8f, paint);
            }
            return frame;
        }
    }

    public class CameraCaptureSession : Java.Lang.Object
    {
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);

            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }

        public abstract class CaptureCallback : Java.Lang.Object
        {
        }

        readonly CameraDevice camera;
        readonly List<Surface> outputs;
        int sequence;

        internal CameraCaptureSession(CameraDevice camera, List<Surface> outputs)
        {
            this.camera = camera;
            this.outputs = outputs;
        }

        /// <summary>
        /// The listener and handler are ignored, so nothing is reported per capture, while Android
        /// reports each capture to the listener. Targets that are not outputs of this session are
        /// skipped here, where Android throws an IllegalArgumentException.
        /// </summary>
        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            if (camera.Closed)
                throw new InvalidOperationException("CameraDevice was already closed");
            foreach (var target in request.Targets.Where(outputs.Contains))
                target.Texture.Producer = (width, height) => camera.Frame(width, height, request);
            Phone.Write("CAMERA", camera.Id + " " + request);
            return ++sequence;
        }

        public void StopRepeating()
        {
            foreach (var output in outputs)
                output.Texture.Producer = null;
        }
    }

    public sealed class CaptureRequest : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object
        {
            internal Key(string name) : base(name)
            {
            }
        }

        public static readonly Key ControlAeRegions = new Key("ControlAeRegions");
        public static readonly Key ControlAePrecaptureTrigger = new Key("ControlAePrecaptureTrigger");
        public static readonly Key ControlAfMode = new Key("ControlAfMode");
        public static readonly Key ControlAfRegions = new Key("ControlAfRegions");
        public static readonly Key ControlAfTrigger = new Key("ControlAfTrigger");
        public static readonly Key ControlMode = new Key("ControlMode");
        public static readonly Key FlashMode = new Key("FlashMode");
        public static readonly Key HotPixelMode = new Key("HotPixelMode");

        internal readonly Dictionary<Key, Java.Lang.Object> Values;
        internal readonly List<Surface> Targets;

        CaptureRequest(Dictionary<Key, Java.Lang.Object> values, List<Surface> targets)
        {
            Values = values;
            Targets = targets;
        }

        public override string ToString() =>
            string.Join(" ", Values.Select(v => v.Key + "=" + (v.Value.Value is Array values ? "[" + string.Join(", ", values.Cast<object>()) + "]" : v.Value.ToString())));

        public sealed class Builder : Java.Lang.Object
        {
            readonly Dictionary<Key, Java.Lang.Object> values = new Dictionary<Key, Java.Lang.Object>();
            readonly List<Surface> targets = new List<Surface>();

            internal Builder()
            {
            }

            public void Set(Key key, Java.Lang.Object value)
            {
                lock (values)
                {
                    if (value == null)
                        values.Remove(key);
                    else
                        values[key] = value;
                }
            }

            public void AddTarget(Surface outputTarget)
            {
                targets.Add(outputTarget);
            }

            public CaptureRequest Build()
            {
                lock (values)
                    return new CaptureRequest(new Dictionary<Key, Java.Lang.Object>(values), new List<Surface>(targets));
            }
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public class MeteringRectangle : Java.Lang.Object
    {
        readonly int weight;

        public MeteringRectangle(Rect rect, int meteringWeight)
        {
            Rect = rect;
            weight = meteringWeight;
        }

        public Rect Rect { get; }

        public override string ToString() => Rect + " wt:" + weight;
    }

    public sealed class StreamConfigurationMap : Java.Lang.Object
    {
        internal StreamConfigurationMap()
        {
        }

        /// <summary>
        /// The preview sizes of the phone's cameras, the largest first.
        /// </summary>
        public Size[] GetOutputSizes(Java.Lang.Class klass) => new[] { new Size(1280, 720), new Size(640, 480) };
    }
}
