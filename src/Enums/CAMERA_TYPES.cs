/*
 * Camera kinds a device can be set to, with NONE for no camera.
 */
namespace SelfUI.Enums
{
    public enum CAMERA_TYPES
    {
        NONE,
        CANON,
        LOGITECH,
    }
}
