// Stands in for AutoUpdater.NET (AutoUpdaterDotNET): Start fetches the app-cast, lets
// ParseUpdateInfoEvent read it, then raises CheckForUpdateEvent (on the caller's context when not
// synchronous); DownloadUpdate saves the update file into the temp folder. Errors go into Error.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        Forced,
        ForcedDownload,
    }

    public class Mandatory
    {
        public bool Value { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public string DownloadURL { get; set; }
        public Mandatory Mandatory { get; set; } = new Mandatory();
        public bool IsUpdateAvailable { get; set; }
        public Exception Error { get; set; }
    }

    public class ParseUpdateInfoEventArgs : EventArgs
    {
        public ParseUpdateInfoEventArgs(string remoteData) { RemoteData = remoteData; }
        public string RemoteData { get; }
        public UpdateInfoEventArgs UpdateInfo { get; set; }
    }

    public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public static class AutoUpdater
    {
        /// <summary>
        /// This defaults to true here, while AutoUpdater.NET defaults to false.
        /// </summary>
        public static bool Synchronous { get; set; } = true;
        public static bool Mandatory { get; set; }
        public static Mode UpdateMode { get; set; }
        public static bool ReportErrors { get; set; }
        public static bool RunUpdateAsAdmin { get; set; }
        public static bool OpenDownloadPage { get; set; }

        public static event ParseUpdateInfoHandler ParseUpdateInfoEvent;
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static void Start(string appCastURL)
        {
            // With no CheckForUpdateEvent handler nothing appears, unlike AutoUpdater.NET, which
            // shows its own update dialog.
            if (Synchronous) { CheckForUpdateEvent?.Invoke(Check(appCastURL)); return; }
            var context = SynchronizationContext.Current;
            Task.Run(() =>
            {
                var result = Check(appCastURL);
                if (context != null) context.Post(_ => CheckForUpdateEvent?.Invoke(result), null);
                else CheckForUpdateEvent?.Invoke(result);
            });
        }

        private static UpdateInfoEventArgs Check(string appCastURL)
        {
            var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            try
            {
                string remoteData;
                using (var client = new WebClient())
                    remoteData = client.DownloadString(appCastURL);
                var parse = new ParseUpdateInfoEventArgs(remoteData);
                ParseUpdateInfoEvent?.Invoke(parse);
                // With no ParseUpdateInfoEvent handler no update is ever found, unlike
                // AutoUpdater.NET, which reads its own XML app-cast.
                var info = parse.UpdateInfo ?? new UpdateInfoEventArgs();
                info.InstalledVersion = installed;
                if (Mandatory) info.Mandatory.Value = true;
                info.IsUpdateAvailable = info.CurrentVersion != null && new Version(info.CurrentVersion) > installed;
                return info;
            }
            catch (Exception ex)
            {
                return new UpdateInfoEventArgs { InstalledVersion = installed, Error = ex };
            }
        }

        /// <summary>
        /// This only saves the file, while AutoUpdater.NET also shows a download dialog and starts
        /// the installer.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            try
            {
                var name = Path.GetFileName(new Uri(args.DownloadURL).LocalPath);
                using (var client = new WebClient())
                    client.DownloadFile(args.DownloadURL, Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "update.bin" : name));
                return true;
            }
            catch (Exception ex)
            {
                args.Error = ex;
                return false;
            }
        }
    }
}
