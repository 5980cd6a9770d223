/*
 * Menu kinds a MenuModel can have; AddCash and AddCreditCard store the chosen one as its name
 * string.
 */
namespace SelfUI.Enums
{
    public enum MENU_TYPES
    {
        SELFI4CUT,
        SELFICARD,
        SELFIRETRO,
        SELFIBOOM,
        SELFILOOP,
        SELFIWAVE,
        SELFIPRIME,
        SELFIMIX,
        SELFICUTE,
        SELFIROLL,
        VINTAGE,
        SELFILOVE,
        CARIBOU_STYLE,
        SELFIDREAM,
        FILMARK,
        PASSPHOTO,
    }
}
