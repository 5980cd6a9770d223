using System;
using System.IO;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Writes time-stamped lines to a daily log file under %LOCALAPPDATA%\SelfUI\Logs.
    /// </summary>
    public static class LogHandler
    {
        private static readonly object _lock = new object();

        private static string LogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Logs");

        // notify: the line tells of a device fault.
        public static void Log(string message, bool notify = false)
        {
            try
            {
                var now = DateTime.Now;
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{(notify ? "DEVICE" : "INFO")}] {message}{Environment.NewLine}";
                lock (_lock)
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(Path.Combine(LogFolder, $"{now:yyyy-MM-dd}.log"), line);
                }
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
