/*
 * Reads this machine's remote-desktop ID by starting the AnyDesk executable and capturing what it
 * prints. Every failure is logged and becomes an empty string, so callers need no error handling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SelfUI.Handlers
{
    public static class AnydeskHandler
    {
        // Kurulu AnyDesk'e kimliğini sorar (AnyDesk.exe --get-id); AnyDesk yoksa boş döner.
        public static string GetAnydeskId()
        {
            try
            {
                // The 32-bit Program Files folder is checked before the native one, and the first
                // path that exists is used.
                string exe = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                    .Select(f => Path.Combine(Environment.GetFolderPath(f), "AnyDesk", "AnyDesk.exe"))
                    .FirstOrDefault(File.Exists);
                if (exe == null) return "";

                using (var process = Process.Start(new ProcessStartInfo(exe, "--get-id") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
                {
                    // Output is read to the end before waiting, so a full output pipe cannot stall
                    // the child while we wait; the wait itself is capped at five seconds.
                    string id = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(5000);
                    return id;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("GetAnydeskId: " + ex.Message);
                return "";
            }
        }
    }
}
