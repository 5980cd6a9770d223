/*
 * Holds a device's camera type plus numeric and on/off Logitech settings, filled from the server's
 * device JSON as DeviceModel.Camera.
 */
using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// The camera a device uses and the Logitech settings applied at start-up.
    /// </summary>
    public class CameraModel
    {
        /// <summary>
        /// NONE is the enum's default, so a device whose JSON gives no camera type ends up with it.
        /// </summary>
        public CAMERA_TYPES Type { get; set; }

        public int LogitechAntiFlickerMode { get; set; }

        public bool LogitechAutoFocus { get; set; }

        public bool LogitechAutoExposure { get; set; }

        public int LogitechExposure { get; set; }

        public int LogitechGain { get; set; }

        public bool LogitechAutoWhiteBalance { get; set; }

        public int LogitechWhiteBalanceTemperature { get; set; }

        public int LogitechBrightness { get; set; }

        public int LogitechContrast { get; set; }

        public int LogitechSaturation { get; set; }

        public int LogitechSharpness { get; set; }
    }
}
