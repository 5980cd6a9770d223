/*
 * Hides or shows the Windows taskbar by finding the top-level window of class Shell_TrayWnd and
 * changing its show state; if no such window exists, nothing happens.
 */
using System;
using System.Runtime.InteropServices;
using SelfUI.Handlers;

namespace SelfUI.Utilities
{
    /// <summary>
    /// Hides and shows the Windows taskbar (the shell tray window).
    /// </summary>
    public static class Taskbar
    {
        /// <summary>
        /// Standard Win32 ShowWindow commands: 0 hides the window, and 5 shows it at its current
        /// size and position.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void Hide() => SetState(SW_HIDE);

        public static void Show() => SetState(SW_SHOW);

        private static void SetState(int state)
        {
            try
            {
                // The window is found by class name alone, with a null title, and is looked up
                // again on every call rather than cached.
                var handle = FindWindow("Shell_TrayWnd", null);
                if (handle != IntPtr.Zero)
                    ShowWindow(handle, state);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Taskbar Error: {ex.Message}");
            }
        }
    }
}
