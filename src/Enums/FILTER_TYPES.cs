/*
 * Colour filter kinds; FilterModel and ImageProcessRequest carry one of them.
 */
namespace SelfUI.Enums
{
    public enum FILTER_TYPES
    {
        NORMAL,
        RETRO,
        ROSE,
    }
}
