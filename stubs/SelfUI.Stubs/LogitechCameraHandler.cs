// Stands in for the maker's Logitech webcam handler (Manager.CameraHandlers.LogitechCameraHandler):
// one camera sending blank Bitmap frames (portrait when asked) about fifteen times a second,
// a frame-rate count each second, and a blank Bitmap snapshot for each TakePhoto.
using System;
using System.Drawing;
using System.Threading;

namespace Manager.CameraHandlers
{
    public class LogitechCameraHandler
    {
        public static LogitechCameraHandler Instance { get; } = new LogitechCameraHandler();

        public event Action<Bitmap> OnFrameReceived;
        public event Action<Bitmap> OnSnapshot;
        public event Action<int> OnFpsUpdated;

        private bool connected, portrait;
        private int brightness = 128, frames;
        private Timer liveView, fpsTimer;

        public int AvailableCameraCount => 1;

        public OperationResult Connect(int cameraIndex, bool forcePortrait = false, bool showRecovery = true)
        {
            if (cameraIndex < 0 || cameraIndex >= AvailableCameraCount)
                return OperationResult.Fail($"Camera {cameraIndex} not found.");
            connected = true;
            portrait = forcePortrait;
            return OperationResult.Ok();
        }

        // The blank frames take their gray level from the brightness; the rest has nothing to act on.
        public void Settings(int antiFlickerMode, bool autoFocus, bool autoExposure, int exposure, int gain,
            bool autoWhiteBalance, int whiteBalanceTemperature, int brightness, int contrast, int saturation, int sharpness)
        {
            this.brightness = Math.Max(0, Math.Min(255, brightness));
        }

        private Bitmap Frame(int longSide, int shortSide) =>
            portrait ? Blank.Bitmap(shortSide, longSide, brightness) : Blank.Bitmap(longSide, shortSide, brightness);

        public OperationResult StartLiveView()
        {
            if (!connected) return OperationResult.Fail("Camera is not connected.");
            StopLiveView();
            liveView = new Timer(_ => { Interlocked.Increment(ref frames); OnFrameReceived?.Invoke(Frame(1280, 720)); }, null, 0, 66);
            fpsTimer = new Timer(_ => OnFpsUpdated?.Invoke(Interlocked.Exchange(ref frames, 0)), null, 1000, 1000);
            return OperationResult.Ok();
        }

        public OperationResult StopLiveView()
        {
            liveView?.Dispose();
            fpsTimer?.Dispose();
            liveView = fpsTimer = null;
            return OperationResult.Ok();
        }

        public OperationResult TakePhoto()
        {
            if (!connected) return OperationResult.Fail("Camera is not connected.");
            using (var snapshot = Frame(1920, 1080))
                OnSnapshot?.Invoke(snapshot);
            return OperationResult.Ok();
        }

        public OperationResult Disconnect()
        {
            StopLiveView();
            connected = false;
            return OperationResult.Ok();
        }
    }
}
