// Stands in for the maker's Canon camera handler (Manager.CameraHandlers.CanonCameraHandler):
// one connected camera whose live view sends a blank JPEG frame about ten times a second and
// whose shots are blank JPEGs handed over through DownloadReady.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EOSDigital.API;
using EOSDigital.SDK;

namespace Manager.CameraHandlers
{
    public class CanonCameraHandler
    {
        public static CanonCameraHandler Instance { get; } = new CanonCameraHandler();

        private const int PhotoWidth = 3000, PhotoHeight = 2000;
        private static readonly byte[] liveFrame = Blank.Jpeg(960, 640);
        private Timer liveView;

        public Camera MainCamera { get; private set; }

        public OperationResult Connect()
        {
            if (MainCamera == null || !MainCamera.SessionOpen)
                MainCamera = new Camera { SessionOpen = true };
            return OperationResult.Ok();
        }

        public OperationResult StartLiveView()
        {
            if (MainCamera == null || !MainCamera.SessionOpen) return OperationResult.Fail("Camera session is not open.");
            var camera = MainCamera;
            liveView?.Dispose();
            liveView = new Timer(_ => camera.RaiseLiveView(new MemoryStream(liveFrame)), null, 0, 100);
            return OperationResult.Ok();
        }

        public OperationResult StopLiveView()
        {
            liveView?.Dispose();
            liveView = null;
            return OperationResult.Ok();
        }

        public OperationResult TakePhoto()
        {
            if (MainCamera == null || !MainCamera.SessionOpen) return OperationResult.Fail("Camera session is not open.");
            var camera = MainCamera;
            var info = new DownloadInfo($"IMG_{DateTime.Now:yyyyMMdd_HHmmssfff}.JPG", Blank.Jpeg(PhotoWidth, PhotoHeight));
            Task.Run(() => camera.RaiseDownloadReady(info));
            return OperationResult.Ok();
        }

        public OperationResult Disconnect()
        {
            StopLiveView();
            if (MainCamera == null) return OperationResult.Fail("No camera connected.");
            MainCamera.SessionOpen = false;
            MainCamera.RaiseStateChanged(StateEventID.Shutdown, 0);
            return OperationResult.Ok();
        }

        // Turns a JPEG upright according to its EXIF orientation tag and drops the tag.
        public static void RotateImageIfNeeded(string path)
        {
            const int OrientationTag = 0x0112;
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var img = Image.FromStream(ms))
            {
                if (Array.IndexOf(img.PropertyIdList, OrientationTag) < 0) return;
                RotateFlipType flip;
                switch (img.GetPropertyItem(OrientationTag).Value[0])
                {
                    case 3: flip = RotateFlipType.Rotate180FlipNone; break;
                    case 6: flip = RotateFlipType.Rotate90FlipNone; break;
                    case 8: flip = RotateFlipType.Rotate270FlipNone; break;
                    default: return;
                }
                img.RotateFlip(flip);
                img.RemovePropertyItem(OrientationTag);
                img.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}
