// Stand-in for Mono.Android's Android.Hardware.Camera: a plain camera whose preview frames and photos show an image the host runner or a test sets (Camera.SetFrame).
using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;
using Android.OS;

namespace Android.Hardware
{
    public enum CameraFacing
    {
        Back = 0,
        Front = 1,
    }

    public partial class Camera : Java.Lang.Object
    {
        public partial interface IShutterCallback { void OnShutter(); }
        public partial interface IPictureCallback { void OnPictureTaken(byte[] data, Camera camera); }
        public partial interface IAutoFocusCallback { void OnAutoFocus(bool success, Camera camera); }

        public partial class CameraInfo : Java.Lang.Object
        {
            public CameraFacing Facing;
            /// <summary>Degrees the sensor's image must turn clockwise to stand upright.</summary>
            public int Orientation;
        }

        public partial class Size : Java.Lang.Object
        {
            public int Width, Height;
            internal Size(int width, int height) { Width = width; Height = height; }
        }

        public partial class Area : Java.Lang.Object
        {
            public Rect Rect;
            public int Weight;
            public Area(Rect rect, int weight) { Rect = rect; Weight = weight; }
        }

        public partial class Parameters : Java.Lang.Object
        {
            public const string FocusModeAuto = "auto";
            public const string FocusModeContinuousPicture = "continuous-picture";
            public const string FlashModeAuto = "auto";

            internal Size PreviewSize, PictureSize;

            public IList<string> SupportedFocusModes { get; internal set; }
            public string FocusMode { get; set; }
            public IList<string> SupportedFlashModes { get; internal set; }
            public string FlashMode { get; set; }
            public ImageFormatType PictureFormat { get; set; } = ImageFormatType.Jpeg;
            public int JpegQuality { get; set; } = 90;
            public IList<Size> SupportedPreviewSizes { get; internal set; }
            public IList<Size> SupportedPictureSizes { get; internal set; }
            public IList<Area> FocusAreas { get; set; }

            public void SetPreviewSize(int width, int height) { PreviewSize = new Size(width, height); }
            public void SetPictureSize(int width, int height) { PictureSize = new Size(width, height); }

            internal Parameters Copy()
            {
                return (Parameters)MemberwiseClone();
            }
        }

        // ---- What the camera sees: set by the host runner and tests ----

        private static readonly object sceneLock = new object();
        private static Bitmap frame;
        private static Camera open;

        /// <summary>
        /// The image in front of the camera: every preview frame and photo shows it. Null (as
        /// at start) means a plain grey 640x480 scene.
        /// </summary>
        public static Bitmap Frame
        {
            get { lock (sceneLock) return frame ??= Blank(); }
        }

        /// <summary>Puts image in front of the camera; a camera that is previewing streams it at once.</summary>
        public static void SetFrame(Bitmap image)
        {
            Camera previewing;
            lock (sceneLock)
            {
                frame = image;
                previewing = open != null && open.previewing ? open : null;
            }
            previewing?.Stream();
        }

        private static Bitmap Blank()
        {
            var bm = Bitmap.CreateBitmap(640, 480, Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(bm)) canvas.DrawColor(Color.Gray);
            return bm;
        }

        // ---- The device's one camera ----

        public static int NumberOfCameras { get { return 1; } }

        public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo)
        {
            if (cameraId != 0) throw new Java.Lang.RuntimeException("Unknown camera ID");
            cameraInfo.Facing = CameraFacing.Back;
            cameraInfo.Orientation = 0;
        }

        public static Camera Open(int cameraId)
        {
            if (cameraId != 0) throw new Java.Lang.RuntimeException("Unknown camera ID");
            return Open();
        }

        /// <summary>Opens the back camera; it can be open once at a time.</summary>
        public static Camera Open()
        {
            lock (sceneLock)
            {
                if (open != null) throw new Java.Lang.RuntimeException("Fail to connect to camera service");
                open = new Camera();
                return open;
            }
        }

        private readonly Handler handler = new Handler(Looper.MainLooper);
        private Parameters parameters;
        private SurfaceTexture texture;
        private bool previewing, released;

        private Camera()
        {
            var size = new Size(Frame.Width, Frame.Height);
            parameters = new Parameters
            {
                SupportedFocusModes = new List<string> { Parameters.FocusModeAuto, Parameters.FocusModeContinuousPicture },
                FocusMode = Parameters.FocusModeAuto,
                SupportedFlashModes = new List<string> { Parameters.FlashModeAuto, Parameters.FlashModeOff, Parameters.FlashModeTorch },
                FlashMode = Parameters.FlashModeAuto,
                SupportedPreviewSizes = new List<Size> { size },
                SupportedPictureSizes = new List<Size> { size },
                PreviewSize = size,
                PictureSize = size,
            };
        }

        private void CheckOpen() { if (released) throw new Java.Lang.RuntimeException("Camera is being used after Camera.release() was called"); }

        public Parameters GetParameters() { CheckOpen(); return parameters.Copy(); }
        public void SetParameters(Parameters p) { CheckOpen(); parameters = p.Copy(); }
        public void SetPreviewTexture(SurfaceTexture surfaceTexture) { CheckOpen(); texture = surfaceTexture; }
        /// <summary>The preview is drawn on no screen here, so there is nothing to turn.</summary>
        public void SetDisplayOrientation(int degrees) { CheckOpen(); }

        public void StartPreview()
        {
            CheckOpen();
            lock (sceneLock) previewing = true;
            Stream();
        }

        public void StopPreview()
        {
            lock (sceneLock) previewing = false;
        }

        public void Release()
        {
            lock (sceneLock)
            {
                previewing = false;
                released = true;
                if (open == this) open = null;
            }
        }

        /// <summary>Sends the current scene into the preview surface, from the UI thread as a real camera's frames arrive.</summary>
        private void Stream()
        {
            handler.Post(() =>
            {
                SurfaceTexture target;
                lock (sceneLock) target = previewing ? texture : null;
                target?.Post(Frame);
            });
        }

        public void AutoFocus(IAutoFocusCallback cb)
        {
            CheckOpen();
            if (!previewing) throw new Java.Lang.RuntimeException("the preview is not running");
            handler.Post(() => cb?.OnAutoFocus(true, this));
        }

        /// <summary>Takes a photo of the scene: the raw callback gets no data, the JPEG callback the photo at the picture size and JPEG quality; the preview stops.</summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            CheckOpen();
            if (!previewing) throw new Java.Lang.RuntimeException("the preview is not running");
            lock (sceneLock) previewing = false;
            var p = parameters;
            var scene = Frame;
            byte[] data;
            var photo = p.PictureSize == null ? scene : Bitmap.CreateScaledBitmap(scene, p.PictureSize.Width, p.PictureSize.Height, true);
            using (var ms = new MemoryStream())
            {
                photo.Compress(Bitmap.CompressFormat.Jpeg, p.JpegQuality, ms);
                data = ms.ToArray();
            }
            if (photo != scene) photo.Dispose();
            handler.Post(() =>
            {
                shutter?.OnShutter();
                raw?.OnPictureTaken(null, this);
                jpeg?.OnPictureTaken(data, this);
            });
        }
    }
}
