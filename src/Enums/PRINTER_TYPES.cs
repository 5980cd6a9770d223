/*
 * Printer kinds that a device's printer settings can name.
 */
namespace SelfUI.Enums
{
    public enum PRINTER_TYPES
    {
        DNP,
        KODAK,
    }
}
