/*
 * POS terminal kinds a device can use, held in DeviceModel.PosType.
 */
namespace SelfUI.Enums
{
    public enum POS_TYPES
    {
        HUGIN,
        PAVO,
    }
}
