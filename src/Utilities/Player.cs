/*
 * Plays short WAV cues by name and sets the wave-out volume through winmm. Both methods log and
 * swallow errors, so a sound problem does not interrupt the caller.
 */
using System;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using SelfUI.Enums;
using SelfUI.Handlers;

namespace SelfUI.Utilities
{
    /// <summary>
    /// Plays the Resources/Sounds/&lt;TYPE&gt;.wav files beside the exe and sets the wave volume.
    /// </summary>
    public static class Player
    {
        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        public static void Play(SOUND_TYPES sound)
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sounds", sound + ".wav");
                // A missing file is skipped silently, with no log entry.
                if (!File.Exists(path))
                    return;
                using (var player = new SoundPlayer(path))
                    player.Play();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Player.Play Error: {ex.Message}");
            }
        }

        // volume: 0-100, the same level on both channels.
        public static void SetVolume(int volume)
        {
            try
            {
                // The value is clamped to 0–100 and scaled to 0–0xFFFF with integer division: 50
                // gives 50*65535/100 = 32767, and 150 is clamped to 100 and gives 65535.
                uint level = (uint)(Math.Max(0, Math.Min(100, volume)) * 0xFFFF / 100);
                // The low word sets the left channel and the high word the right, so the level is
                // copied into both halves.
                waveOutSetVolume(IntPtr.Zero, level | (level << 16));
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Player.SetVolume Error: {ex.Message}");
            }
        }
    }
}
