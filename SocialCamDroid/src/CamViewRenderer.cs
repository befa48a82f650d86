/*
 * Shows a live Camera2 preview inside a Forms camera frame on Android and saves photos taken from
 * it. OnElementChanged inflates a layout that holds a TextureView and buttons, wires the buttons
 * and the view model commands, and then calls OpenCamera. OpenCamera opens the chosen camera on a
 * background handler thread. The state listener's OnOpened callback stores the device and calls
 * StartPreview, which builds a capture session whose repeating request UpdatePreviewSession
 * submits. The surface texture callbacks reopen, re-transform or close the camera, and
 * isOpenCameraCalled prevents a second open and lets a late OnOpened close an unwanted device. A
 * photo is the TextureView's current bitmap, saved as JPEG under DCIM/Camera, announced to the
 * media scanner and passed to the view model together with a downsampled thumbnail.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Graphics;
using Android.OS;
using System.Threading.Tasks;
using System.IO;
using Java.IO;
using Android.Locations;
using Android.Hardware;
using Android.Hardware.Camera2;
using Android.Util;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using SocialCam;
using System.Linq;
using SocialCam.ViewModels;
using SocialCam.Droid;
using Xamarin.Forms.Labs.Services.Media;
using ExifLib;
using Android.Hardware.Camera2.Params;
using SocialCam.DataObjects;
using ImageViewModel = SocialCam.ViewModels.ImageViewModel;
using Button = Android.Widget.Button;
using View = Android.Views.View;
using Size = Android.Util.Size;
using CameraDevice = Android.Hardware.Camera2.CameraDevice;
using Rect = Android.Graphics.Rect;
using SocialCam.Models;
using Java.Lang;
using System.Windows.Input;


[assembly: ExportRenderer(typeof(SocialCam.Views.CameraFrame), typeof(CamViewRenderer))]
namespace SocialCam.Droid
{
    /// <summary>
    /// Forms renderer for the CameraFrame of CamView. It hosts an inflated layout with a TextureView preview and
    /// listens for surface events, because the camera preview can only start once the
    /// SurfaceTexture exists.
    /// </summary>
    public class CamViewRenderer : FrameRenderer, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Serves as the JPEG quality for saved photos and also as the delay in milliseconds before
        /// the photo button is re-enabled.
        /// </summary>
        private const int IMG_QUALITY = 100;

        private Button takePhotoButton;
        private Button toggleFlashButton, switchCameraButton;

        private View view;
        /// <summary>
        /// Mirrors the torch state shown on the flash button. Each camera teardown turns it off and
        /// resets the button image.
        /// </summary>
        private bool flashOn;
        private Activity activity { get; set; }

        private CameraFacing cameraType { get; set; }

        private AutoFitTextureView mTextureView { get; set; }

        private ImageView focusView { get; set; }

        // matrix that defines transformation from the view to the camera coordinate system
        private Matrix viewMatrix { get; set; }

        /// <summary>
        /// Holds the camera ids from CameraManager, filled by OpenCamera and indexed by
        /// (int)cameraType. It stays empty until then, so the count reported after setup is 0 if
        /// the ids were never fetched.
        /// </summary>
        private string[] Camlist = { };
        
        /// <summary>
        /// Is set once from the first SurfaceTexture output size of the first camera opened, and is
        /// kept across camera switches.
        /// </summary>
        private Size mPreviewSize { get; set; }

        /// <summary>
        /// Is set only by the OnOpened callback when the open is still wanted. It is cleared by
        /// DestroyCamera, OnDisconnected, OnError and OnClosed of that same device.
        /// </summary>
        private CameraDevice mCameraDevice { get; set; }

        /// <summary>
        /// StartPreview rebuilds it. Flash and tap-to-focus change it in place, and changes reach
        /// the camera only through UpdatePreviewSession.
        /// </summary>
        private CaptureRequest.Builder mPreviewBuilder { get; set; }

        private CameraCaptureSession mPreviewSession{ get; set; }

        private CameraStateListener mStateListener { get; set; }

        private CameraManager camManager { get; set; }

        /// <summary>
        /// Supplies the looper on which camera open and state callbacks arrive. DestroyCamera tears
        /// it down, and GetHandler creates a new thread on the next open.
        /// </summary>
        private MyHandler OpenCamHandler { get; set; }

        private MyHandler PreviewCamHandler { get; set; }

        /// <summary>
        /// Is set at the start of OpenCamera and cleared by DestroyCamera or by a failed open. It
        /// blocks re-entrant opens and tells OnOpened whether its device is still wanted.
        /// </summary>
        private bool isOpenCameraCalled { get; set; } = false;
        /// <summary>
        /// When false, a newly available surface does not start the camera. The close-stream
        /// command clears it and the open-stream command sets it again.
        /// </summary>
        private bool isCamView { set; get; } = false;

        /// <summary>
        /// Gives the side, in view pixels, of the square tap-to-focus area before the coefficient
        /// is applied, for example 75 * 1f = 75.
        /// </summary>
        static int FOCUS_AREA_SIZE = 75;
        /// <summary>
        /// Builds the native UI only when attached to a new element with no previous one. The
        /// handlers are created first because OpenCamera posts to OpenCamHandler.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null || Element == null)
            {
                return;
            }
            try
            {
                PreviewCamHandler = new MyHandler();
                OpenCamHandler = new MyHandler();

                // Must run before SetupEventHandlers and OpenCamera, because it sets activity and
                // view, which both of them use.
                this.SetupUserInterface();
                this.SetupEventHandlers();
                AddView(view);
                this.OpenCamera();
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Runs even if setup threw, so the view model always gets a camera count. The
                // count is 0 when Camlist was never filled.
                MainViewModel.Instance.CamCount(Camlist.Length);
            }
        }

        private void SetupUserInterface()
        {
            activity = this.Context as Activity;
            // Inflates with attachToRoot false, and the view is added later by AddView in
            // OnElementChanged.
            view = activity.LayoutInflater.Inflate(Resource.Layout.TakePhotoView, this, false);

            this.cameraType = CameraFacing.Back;

            mTextureView = view.FindViewById<AutoFitTextureView>(Resource.Id.textureView);
            // Makes this renderer receive the surface callbacks that start the preview once the
            // SurfaceTexture exists.
            mTextureView.SurfaceTextureListener = this;

            focusView = view.FindViewById<ImageView>(Resource.Id.focus);
        }

        private void SetupEventHandlers()
        {
            // The listener passes a state name string, and CallbackCameraStateCallBack switches on
            // that string.
            mStateListener = new CameraStateListener((camera, state) =>
            {
                this.CallbackCameraStateCallBack(camera, state);
            });
            takePhotoButton = view.FindViewById<Button>(Resource.Id.takePhotoButton);
            takePhotoButton.Click += TakePhotoButtonTapped;

            switchCameraButton = view.FindViewById<Button>(Resource.Id.switchCameraButton);
            switchCameraButton.Click += SwitchCameraButtonTapped;

            toggleFlashButton = view.FindViewById<Button>(Resource.Id.toggleFlashButton);
            toggleFlashButton.Click += ToggleFlashButtonTapped;

            isCamView = true;
            #region Command Events

            // Hands these commands to the shared view model, so shared code can drive the camera.
            // Each property getter builds a new Command instance.
            MainViewModel.Instance.CloseCameraStream = this.CloseCameraStreamCmd;
            MainViewModel.Instance.OpenCameraStream = this.OpenCameraStreamCmd;
            MainViewModel.Instance.CloseActivityCommand = this.CloseActivity;
            MainViewModel.Instance.SingleTapCammand = this.SingleTapCmd;

            MainViewModel.Instance.TakePictureCommand = this.TakePictureCmd;
            #endregion

        }

        /// <summary>
        /// Runs the same path as the on-screen shutter button, with a null sender and null
        /// arguments.
        /// </summary>
        public ICommand TakePictureCmd
        {
            get
            {
                return new Command(() =>
                {
                   this.TakePhotoButtonTapped(null, null);
                });
            }
        }

        /// <summary>
        /// Ignores its parameter and finishes the hosting activity.
        /// </summary>
        public ICommand CloseActivity
        {
            get
            {
                return new Command((value) =>
                {
                    activity.Finish();
                });
            }
        }

        /// <summary>
        /// Sets isCamView before opening so that surface callbacks are accepted again.
        /// ConfigureTransform reuses the size recorded when the surface first became available, and
        /// orgWidth.Value throws if that has not happened yet.
        /// </summary>
        public ICommand OpenCameraStreamCmd
        {
            get
            {
                return new Command(() =>
                {
                    isCamView = true;
                    this.OpenCamera();
                    ConfigureTransform(orgWidth.Value, orgHeight.Value);
                });
            }
        }

        /// <summary>
        /// Acts as the CanExecute value of the close command and is false while a teardown is
        /// running.
        /// </summary>
        private bool allowTap = true;
        public ICommand CloseCameraStreamCmd
        {
            get
            {
                return new Command(async () =>
                {
                    // Clears isCamView before the teardown, so a surface that becomes available
                    // during it does not reopen the camera.
                    allowTap = false;
                    isCamView = false;
                    await this.DestroyCamera();
                    allowTap = true;
                }, () => allowTap);
            }
        }

        /// <summary>
        /// Implements tap-to-focus. obj must be a TapPt in view coordinates, and any other value
        /// throws inside the outer try and is ignored.
        /// </summary>
        public ICommand SingleTapCmd
        {
            get
            {
                return new Command((obj) =>
                {
                    try
                    {
                        var pt = obj as TapPt;
                        // Maps a 75-pixel square around the tap through viewMatrix, so the region
                        // is in the coordinates that ConfigureTransform set up.
                        Rect focus = calculateTapArea(pt.x, pt.y, 1f);
                        MeteringRectangle meteringRectangle = new MeteringRectangle(focus, 0);
                        // some LG devices only respond to set AE_REGIONS not AF_REGIONS
                        // (this also influences the brightness of the photos)
                        focusView.SetX((float)meteringRectangle.Rect.CenterX());
                        focusView.SetY((float)meteringRectangle.Rect.CenterY());
                        focusView.Visibility = ViewStates.Visible;

                        // Cancels any running autofocus scan before the new AF and AE regions are
                        // applied, so the following Start trigger begins a fresh scan.
                        mPreviewBuilder.Set(CaptureRequest.ControlAfTrigger, new Java.Lang.Integer((int)ControlAFTrigger.Cancel));
                        mPreviewBuilder.Set(CaptureRequest.ControlAfRegions, new MeteringRectangle[] { meteringRectangle });
                        mPreviewBuilder.Set(CaptureRequest.ControlAeRegions, new MeteringRectangle[] { meteringRectangle });
                        mPreviewBuilder.Set(CaptureRequest.ControlMode, new Java.Lang.Integer((int)ControlMode.Auto));

                        mPreviewBuilder.Set(CaptureRequest.ControlAfMode, new Java.Lang.Integer((int)ControlAFMode.Auto));
                        // The AF start trigger and the AE precapture trigger only take effect once
                        // UpdatePreviewSession resubmits the builder as the repeating request.
                        mPreviewBuilder.Set(CaptureRequest.ControlAfTrigger, new Java.Lang.Integer((int)ControlAFTrigger.Start));
                        mPreviewBuilder.Set(CaptureRequest.ControlAePrecaptureTrigger, new Java.Lang.Integer((int)ControlAEPrecaptureTrigger.Start));

                        // wait a bit before locking focus, so it actually focuses
                        UpdatePreviewSession();
#pragma warning disable 4014 // we don't wait for this task to finish
                        // Runs on a pool thread. After 150 ms it stops the repeating request,
                        // returns to continuous-picture AF with idle triggers and no regions, and
                        // restarts the preview.
                        Task.Run(async () =>
                         {
                             try
                             {
                                 await Task.Delay(150);
                                 mPreviewSession.StopRepeating();
                                 // auto focus is not updating the AE/AF regions onto the preview builder unless AF is re-triggered
                                 // so set back to auto
                                 // because focus mode is auto, the camera will continue to focus on whatever is within focus region
                                 // and will not continuously AF (since we're in AF mode auto) 
                                 mPreviewBuilder.Set(CaptureRequest.ControlMode, new Java.Lang.Integer((int)ControlMode.Auto));
                                 mPreviewBuilder.Set(CaptureRequest.ControlAfMode, new Java.Lang.Integer((int)ControlAFMode.ContinuousPicture));
                                 // return to normal trigger idle so AF state isn't stuck
                                 mPreviewBuilder.Set(CaptureRequest.ControlAfTrigger, new Java.Lang.Integer((int)ControlAFTrigger.Idle));
                                 // return the precapture trigger to idle as well
                                 mPreviewBuilder.Set(CaptureRequest.ControlAePrecaptureTrigger, new Java.Lang.Integer((int)ControlAEPrecaptureTrigger.Idle));
                                 // some LG devices need this or the 'frozen frame until surfance view touched' bug happens
                                 mPreviewBuilder.Set(CaptureRequest.ControlAfRegions, null as MeteringRectangle[]);
                                 mPreviewBuilder.Set(CaptureRequest.ControlAeRegions, null as MeteringRectangle[]);
                                 UpdatePreviewSession();

                                 // The focus marker is a view, so hiding it must be posted to the
                                 // main thread from this pool thread.
                                 Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                 {
                                     focusView.Visibility = ViewStates.Invisible;
                                 });
                             }

                             catch
                             {
                             }
                         });
#pragma warning restore 4014
                    }
                    catch
                    {

                    }
                });
            }
        }

        /// <summary>
        /// Worked example with coefficient 1 and a 1080x1920 view: areaSize is 75 and 75/2 is 37,
        /// so a tap at (100, 40) gives left = clamp(63, 0, 1005) = 63 and top = clamp(3, 0, 1845) =
        /// 3. The square (63,3,138,78) is then mapped by viewMatrix and rounded. If anything
        /// throws, for example when viewMatrix is not built yet, an empty Rect is returned.
        /// </summary>
        private Rect calculateTapArea(float x, float y, float coefficient)
        {
            try
            {


                var areaSize = Java.Lang.Float.ValueOf(FOCUS_AREA_SIZE * coefficient).IntValue();
                // Clamping keeps the whole square inside the texture view, for example a tap at x
                // = 10 gives left 0 and not -27.
                var left = this.clamp((int)x - areaSize / 2, 0, mTextureView.Width - areaSize);
                var top = this.clamp((int)y - areaSize / 2, 0, mTextureView.Height - areaSize);

                RectF viewImageRect = new RectF(left, top, left + areaSize, top + areaSize);
                viewMatrix.MapRect(viewImageRect);
                return new Rect((int)System.Math.Round(viewImageRect.Left),
                                (int)System.Math.Round(viewImageRect.Top),
                                (int)System.Math.Round(viewImageRect.Right),
                                (int)System.Math.Round(viewImageRect.Bottom));
            }
            catch
            {
                return new Rect();
            }
        }

        /// <summary>
        /// Tests max before min. If max is below min, an x above max therefore returns max.
        /// </summary>
        private int clamp(int x, int min, int max)
        {
            if (x > max) return max;
            if (x < min) return min;
            return x;
        }

        /// <summary>
        /// Resets the flash button on the calling thread, then clears isOpenCameraCalled before
        /// closing, so an OnOpened that is still pending closes its camera. The close and dispose
        /// run on a pool thread.
        /// </summary>
        private async Task DestroyCamera()
        {
            if (flashOn)
            {
                toggleFlashButton.SetBackgroundResource(Resource.Drawable.flash_off);
                flashOn = false;
            }
            isOpenCameraCalled = false;
            await Task.Run(() =>
            {
                try
                {
                    if (mCameraDevice != null)
                    {
                        mCameraDevice.Close();
                        mCameraDevice.Dispose();
                        mCameraDevice = null;
                        // The handler thread is torn down only when a device existed. GetHandler
                        // starts a new thread on the next OpenCamera.
                        OpenCamHandler.DestroyHandler();
                    }
                }
                catch
                {

                }
            });
        }

        /// <summary>
        /// Forms does not lay out the inflated native view, so it is measured exactly and placed to
        /// fill this renderer's bounds at (0,0).
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// Only the first size is recorded in orgWidth and orgHeight. If the camera has not opened
        /// yet, StartPreview returns early, and the OnOpened callback calls StartPreview again
        /// later.
        /// </summary>
        public void OnSurfaceTextureAvailable(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            try
            {
                if (!isCamView)
                    return;

                if (!orgWidth.HasValue)
                    orgWidth = width;

                if (!orgHeight.HasValue)
                    orgHeight = height;

                if (!isOpenCameraCalled)
                {
                    this.OpenCamera();
                }

                this.ConfigureTransform(width, height);
                this.StartPreview();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returning true tells the TextureView to release the SurfaceTexture. DestroyCamera's task
        /// is not awaited, so the close finishes on a pool thread after this returns.
        /// </summary>
        public bool OnSurfaceTextureDestroyed(Android.Graphics.SurfaceTexture surface)
        {
            try
            {
                if (isOpenCameraCalled)
                {
                    DestroyCamera();
                }
                else
                {
                    if (flashOn)
                    {
                        toggleFlashButton.SetBackgroundResource(Resource.Drawable.flash_off);
                        flashOn = false;
                    }
                }
                return true;
            }
            catch
            {
                return true;
            }

        }


        /// <summary>
        /// A new size needs a new transform and a new session with the matching buffer size.
        /// </summary>
        public void OnSurfaceTextureSizeChanged(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            try
            {
                this.ConfigureTransform(width, height);
                this.StartPreview();
            }
            catch
            {

            }
        }

        public void OnSurfaceTextureUpdated(Android.Graphics.SurfaceTexture surface)
        {
        }
        /// <summary>
        /// Hold the surface size from its first availability. Reopening and camera switching reuse
        /// them for ConfigureTransform, and they are not updated when the size changes.
        /// </summary>
        int? orgWidth, orgHeight;
        /// <summary>
        /// Does nothing until a preview builder exists. The torch can be turned on only for the
        /// back camera, while turning it off works for either camera.
        /// </summary>
        private void ToggleFlashButtonTapped(object sender, EventArgs e)
        {
            if (mPreviewBuilder == null)
                return;

            if (flashOn)
            {
                flashOn = false;
                toggleFlashButton.SetBackgroundResource(Resource.Drawable.flash_off);
            }
            else
            {
                if (cameraType == CameraFacing.Back)
                {
                    flashOn = true;
                    toggleFlashButton.SetBackgroundResource(Resource.Drawable.flash_on);
                }
                else
                    return;
            }
            // Torch mode keeps the light on during the repeating preview request, not only for a
            // capture.
            mPreviewBuilder.Set(CaptureRequest.FlashMode, flashOn ? (int)FlashMode.Torch : (int)FlashMode.Off);
            UpdatePreviewSession();
        }

        /// <summary>
        /// Toggles between the back and front camera, and the flash button is hidden on the front
        /// camera. DestroyCamera is awaited so that isOpenCameraCalled is already false, otherwise
        /// OpenCamera would return at once. mPreviewSize stays the one chosen for the first camera.
        /// </summary>
        private async void SwitchCameraButtonTapped(object sender, EventArgs e)
        {
            if (cameraType == CameraFacing.Front)
            {
                cameraType = CameraFacing.Back;
                switchCameraButton.SetBackgroundResource(Resource.Drawable.camera);
                this.toggleFlashButton.Visibility = ViewStates.Visible;
            }
            else
            {
                cameraType = CameraFacing.Front;
                switchCameraButton.SetBackgroundResource(Resource.Drawable.Flip_camera_shadow);
                this.toggleFlashButton.Visibility = ViewStates.Invisible;
            }
            await DestroyCamera();
            this.OpenCamera();
            ConfigureTransform(orgWidth.Value, orgHeight.Value);

        }

        private async void TakePhotoButtonTapped(object sender, EventArgs e)
        {
            try
            {
                takePhotoButton.SetBackgroundResource(Resource.Drawable.camerabtn_shadow);
                // Unsubscribing stops repeated taps from starting overlapping saves. OnPhotoTaken
                // returns at once, so the window is only the 100 ms delay and not the save itself.
                takePhotoButton.Click -= TakePhotoButtonTapped;
                OnPhotoTaken();
            }
            finally
            {
                await Task.Delay(IMG_QUALITY);
                takePhotoButton.SetBackgroundResource(Resource.Drawable.camerabtn);
                takePhotoButton.Click += TakePhotoButtonTapped;
            }
        }

        /// <summary>
        /// Captures the TextureView's current frame at view size, not a still from the camera. Work
        /// runs on a pool thread, and any failure in the chain ends in a single toast.
        /// </summary>
        private void OnPhotoTaken()
        {
            Task.Run(async () =>
            {
                try
                {
                    var image = mTextureView.Bitmap;
                    var myDir = (Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim)).AbsolutePath + "/Camera";
                    // The timestamp goes down to milliseconds, so photos taken in the same second
                    // get different names.
                    var fileName = "SOC_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg";
                    var filePath = System.IO.Path.Combine(myDir, fileName);
                    using var fileStream = new FileStream(filePath, FileMode.Create);
                    await image.CompressAsync(Bitmap.CompressFormat.Jpeg, IMG_QUALITY, fileStream);
                    // Resizer rewinds this same stream and reads back the JPEG just written, so
                    // the stream must still be open here.
                    var bytes = await Resizer(fileStream, 170, 170);
                    fileStream.Close();
                    image.Recycle();
                    // Tells the media scanner about the new file so that gallery apps list it.
                    BroadCast(filePath);
                    activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(activity, "Saved", ToastLength.Short).Show();
                    });
                    var nst = new FileByteStream(filePath);
                    // The MediaFile opens a new read stream from the path each time it is asked,
                    // because the write stream is already closed.
                    var imgVm = new ImageViewModel(new MediaFile(filePath, () =>
                    { return nst.OpenStreamForReadAsync(); }, null), "Me", bytes);
                    MainViewModel.Instance.OnImageTakenByMe(imgVm);
                }
                catch
                {
                    activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(activity, "Ops! Check your camera.", ToastLength.Short).Show();
                    });
                }
            });
        }

        /// <summary>
        /// Any state string other than the four handled here is ignored.
        /// </summary>
        public void CallbackCameraStateCallBack(CameraDevice camera, string state)
        {
            switch (state)
            {
                case "OnOpened":
                    {
                        // A camera whose open was given up (DestroyCamera ran first) or that is not
                        // the one now chosen is closed, not kept.
                        if (!isOpenCameraCalled || camera.Id != Camlist[(int)cameraType])
                        {
                            camera.Close();
                            break;
                        }
                        // Storing the device before StartPreview is required, because StartPreview
                        // returns early while mCameraDevice is null.
                        this.mCameraDevice = camera;
                        StartPreview();
                        break;
                    }
                case "OnDisconnected":
                    {
                        // A disconnected or failed device is closed and dropped. No reopen is
                        // attempted here.
                        camera.Close();
                        this.mCameraDevice = null;
                        break;
                    }
                case "OnError":
                    {
                        camera.Close();
                        this.mCameraDevice = null;
                        break;
                    }
                case "OnClosed":
                    {
                        // A camera closed after another was opened must not clear the new one.
                        if (this.mCameraDevice == camera)
                            this.mCameraDevice = null;
                        break;
                    }



            }

        }
        /// <summary>
        /// The flag is set before the try, so any further call returns until this open fails or
        /// DestroyCamera clears it.
        /// </summary>
        private void OpenCamera()
        {
            if (activity == null || activity.IsFinishing || isOpenCameraCalled)
            {
                return;
            }
            isOpenCameraCalled = true;
            try
            {
                camManager = (CameraManager)Context.GetSystemService(Context.CameraService);
                Camlist = camManager.GetCameraIdList();
                // With a single camera, the front index 1 is out of range. That throws into the
                // catch below and shows the toast.
                var cameraId = Camlist[(int)cameraType]; // chooses the camera by index. Back facing: 0, Front facing: 1

                var characteristics = camManager.GetCameraCharacteristics(cameraId);
                var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                var previewSizes = map.GetOutputSizes(Java.Lang.Class.FromType(typeof(Android.Graphics.SurfaceTexture)));
                // Only the first listed size is ever used, and it is kept for later opens and
                // switches.
                if (mPreviewSize == null)
                {
                    mPreviewSize = previewSizes[0];
                }
                // If the camera is in landscape mode, we need to swap width and height.
                // This is to calculate the right ratio. Otherwise, we will get a camera preview
                // that is stretched out.
                if (this.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
                {
                    mTextureView.SetAspectRatio(mPreviewSize.Width, mPreviewSize.Height);
                }
                else
                {
                    mTextureView.SetAspectRatio(mPreviewSize.Height, mPreviewSize.Width);
                }
#pragma warning disable 4014
                // Posts the open to a pool thread, and the state callbacks then arrive on the
                // OpenCamHandler thread.
                Task.Run(() =>
                {
                    camManager.OpenCamera(cameraId, mStateListener, OpenCamHandler.GetHandler("OpenCamera"));
                });
#pragma warning restore 4014
            }
            catch
            {
                // Clears the flag so a later call can try to open again.
                isOpenCameraCalled = false;
                Toast.MakeText(activity, "Cannot access the camera.", ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Needs the device, a preview size and the SurfaceTexture, and returns if any of them is
        /// missing. Each call creates a new builder from the Preview template.
        /// </summary>
        private void StartPreview()
        {
            var texture = mTextureView.SurfaceTexture;
            if (mCameraDevice == null || mPreviewSize == null || texture == null)
            {
                return;
            }
            try
            {
                // Sizing the buffer to the preview size makes frames arrive at camera resolution,
                // and ConfigureTransform then fits them to the view.
                texture.SetDefaultBufferSize(mPreviewSize.Width, mPreviewSize.Height);
                var surface = new Surface(texture);
                mPreviewBuilder = mCameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
                mPreviewBuilder.AddTarget(surface);
                mPreviewBuilder.Set(CaptureRequest.HotPixelMode, new Java.Lang.Integer((int)HotPixelMode.HighQuality));
                mCameraDevice.CreateCaptureSession(new List<Surface> { surface },
                    new CameraCaptureStateListener()
                    {
                        OnConfigureFailedAction = (session) =>
                        {
                            if (activity != null)
                            {
                                Toast.MakeText(activity, "Failed", ToastLength.Short).Show();
                            }
                        },
                        OnConfiguredAction = (session) =>
                        {
                            // The session must be stored before UpdatePreviewSession, which
                            // submits the repeating request on it.
                            this.mPreviewSession = session;
                            mPreviewBuilder.Set(CaptureRequest.ControlMode, new Java.Lang.Integer((int)ControlMode.Auto));
                            mPreviewBuilder.Set(CaptureRequest.HotPixelMode, new Java.Lang.Integer((int)HotPixelMode.HighQuality));
                            UpdatePreviewSession();
                        }
                    }, null);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Submits the current builder as the repeating request, so builder changes reach the
        /// camera only through this method. Exceptions, such as a session that is not configured
        /// yet, are ignored.
        /// </summary>
        void UpdatePreviewSession()
        {
            if (mCameraDevice == null)
            {
                return;
            }
            try
            {
                mPreviewSession.SetRepeatingRequest(mPreviewBuilder.Build(), null, PreviewCamHandler.GetHandler("PreviewCamera"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds viewMatrix, which tap-to-focus also uses. For rotation 0 or 180 it stays the
        /// identity. For Rotation90 (1) it rotates 90*(1-2) = -90 degrees, and for Rotation270 (3)
        /// it rotates 90 degrees. Example: a 1920x1080 view with a 1440x1080 preview scales by
        /// max(1080/1080, 1920/1440) = 1.333.
        /// </summary>
        void ConfigureTransform(int viewWidth, int viewHeight)
        {
            if (mTextureView == null || mPreviewSize == null || activity == null)
                return;

            viewMatrix = new Matrix();
            var viewRect = new RectF(0, 0, viewWidth, viewHeight);
            var bufferRect = new RectF(0, 0, mPreviewSize.Width, mPreviewSize.Height);
            var centerX = viewRect.CenterX();
            var centerY = viewRect.CenterY();
            var rotation = activity.WindowManager.DefaultDisplay.Rotation;
            if (SurfaceOrientation.Rotation90 == rotation || SurfaceOrientation.Rotation270 == rotation)
            {
                // Centers the buffer rectangle on the view center, so the fill mapping and the
                // later scale and rotate all pivot on the same point.
                bufferRect.Offset(centerX - bufferRect.CenterX(), centerY - bufferRect.CenterY());
                viewMatrix.SetRectToRect(viewRect, bufferRect, Matrix.ScaleToFit.Fill);
                var scale = System.Math.Max((float)viewHeight / mPreviewSize.Height, (float)viewWidth / mPreviewSize.Width);
                viewMatrix.PostScale(scale, scale, centerX, centerY);
                viewMatrix.PostRotate(90 * ((int)rotation - 2), centerX, centerY);
            }
            mTextureView.SetTransform(viewMatrix);
        }

        private void BroadCast(string filePath)
        {
            // The media scanner intent with a file Uri asks the system to index the saved photo.
            var mediaScanIntent = new Intent("android.intent.action.MEDIA_SCANNER_SCAN_FILE");
            Android.Net.Uri contentUri = Android.Net.Uri.FromFile(new Java.IO.File(filePath));
            mediaScanIntent.SetData(contentUri);
            Forms.Context.SendBroadcast(mediaScanIntent);
        }

        /// <summary>
        /// Example at 480 dpi: 10 dp * (480/160) = 30 px. The result is truncated to an int.
        /// </summary>
        public int convertDpToPixel(int dp)
        {
            DisplayMetrics metrics = activity.Resources.DisplayMetrics;
            return (int)(dp * (((float)metrics.DensityDpi) / 160));
        }

        /// <summary>
        /// Inverse of the dp conversion, for example 30 px at 480 dpi gives 10 dp, truncated.
        /// </summary>
        public int convertPixelsToDp(int px)
        {
            DisplayMetrics metrics = activity.Resources.DisplayMetrics;
            return (int)(px / (((float)metrics.DensityDpi) / 160));
        }

        #region Private Methods

        /// <summary>
        /// Example: a 1080x1920 image with 170x170 requested gives halves of 540x960. At 1 both
        /// exceed 170, so the size becomes 2. At 2 we have 270x480, so it becomes 4. At 4 the width
        /// 135 is not above 170, so 4 is returned and the decoded image is 270x480. Images not
        /// larger than the request keep 1.
        /// </summary>
        private static int CalculateInSampleSize(Android.Graphics.BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > reqHeight || width > reqWidth)
            {
                var halfHeight = (int)(height / 2);
                var halfWidth = (int)(width / 2);

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) > reqHeight
                    && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return (int)inSampleSize;
        }

        private async Task<byte[]> Resizer(FileStream fileStream, int requiredWidth, int requiredHeight)
        {
            byte[] resizedImage = new byte[10];
            // First decode with inJustDecodeBounds=true to check dimensions
            byte[] imageBytes = await this.GetBytes(fileStream);
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            // A bounds-only decode returns no bitmap but fills OutWidth and OutHeight, which
            // CalculateInSampleSize reads.
            await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);

            // Calculate inSampleSize
            options.InSampleSize = CalculateInSampleSize(options, requiredWidth, requiredHeight);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            var bitmap = await BitmapFactory.DecodeByteArrayAsync(imageBytes, 0, imageBytes.Length, options);

            using (var stream = new MemoryStream())
            {
                // The thumbnail is re-encoded as JPEG at quality 85. MemoryStream.ToArray still
                // works after Close.
                await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 85, stream);
                stream.Close();
                resizedImage = stream.ToArray();
            }
            return resizedImage;
        }
        #endregion

        #region Get Bytes
        protected async Task<byte[]> GetBytes(FileStream fileStream)
        {
            // Rewinds the stream, since it sits at its end after the JPEG was written. FileStream
            // opened with FileMode.Create alone is read/write, so the read back works.
            fileStream.Seek(0, SeekOrigin.Begin);

            var memoryStream = new MemoryStream();
            await fileStream.CopyToAsync(memoryStream);

            var bytes = memoryStream.ToArray();
            memoryStream.Close();
            return bytes;
        }

        protected async Task<byte[]> GetBytes(Bitmap image)
        {
            var imageStream = await this.GetStream(image);
            return imageStream.ToArray();
        }

        /// <summary>
        /// The stream is closed before it is returned, so callers can only use ToArray on it.
        /// </summary>
        protected async Task<MemoryStream> GetStream(Bitmap image)
        {
            var ms = new MemoryStream();
            await image.CompressAsync(Bitmap.CompressFormat.Jpeg, IMG_QUALITY, ms);
            ms.Close();
            return ms;
        }

        protected Stream ByteToStream(byte[] byteArray)
        {
            return new MemoryStream(byteArray);
        }

        /// <summary>
        /// Builds a DCIM/Camera path with the same prefix and millisecond timestamp as
        /// OnPhotoTaken, without creating the file.
        /// </summary>
        protected string GetFilePath()
        {
            var image = mTextureView.Bitmap;

            var myDir = (Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim)).AbsolutePath + "/Camera";
            var fileName = "SOC_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg";
            return System.IO.Path.Combine(myDir, fileName);
        }
        #endregion
    }
}
