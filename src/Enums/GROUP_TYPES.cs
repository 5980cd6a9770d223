/*
 * Group kinds a device can belong to, held in DeviceModel.Group.
 */
namespace SelfUI.Enums
{
    public enum GROUP_TYPES
    {
        RALVEFEN,
        ADMIN,
    }
}
