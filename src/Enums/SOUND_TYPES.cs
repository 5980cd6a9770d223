/*
 * Sound cues; each value's name, plus .wav, is the file Player.Play looks for.
 */
namespace SelfUI.Enums
{
    public enum SOUND_TYPES
    {
        CLICK,
        PRINT,
        CASH,
        POS,
        CAMERA,
        SHUTTER,
    }
}
