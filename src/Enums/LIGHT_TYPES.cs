/*
 * Controller kinds that a device's light settings can name.
 */
namespace SelfUI.Enums
{
    public enum LIGHT_TYPES
    {
        ARDUINO,
        RASPI,
    }
}
