/*
 * Runs a single-instance WPF kiosk shell. OnStartup takes a named mutex, loads the device settings
 * through a popup, then starts a set of DispatcherTimers that handle idle timeouts, file cleanup,
 * scheduled restarts, end-of-day runs, CPU readings, focus recovery, update checks and remote
 * restart commands. All timers tick on the UI dispatcher, and several act only while the current
 * page is MenuPage, which they treat as the idle state. Timers share state through fields and
 * MainViewModel.Instance; for example, the update check sets a flag that the navigation timer
 * later acts on. OnExit stops every timer, closes the hardware monitor, records the shutdown and
 * shows the taskbar again.
 */
using AutoUpdaterDotNET;
using LibreHardwareMonitor.Hardware;
using Manager.HuginHandlers;
using Manager.PavoHandlers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.View;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using MessageBox = System.Windows.MessageBox;

namespace SelfUI
{
    public partial class App : System.Windows.Application
    {
        private DispatcherTimer NavigationTimer;
        private DispatcherTimer LocalDBTimer;
        private DispatcherTimer DeleteTimer;
        private DispatcherTimer ResetTimer;
        private DispatcherTimer AutoUpdateTimer;
        private DispatcherTimer CPUTimer;
        private DispatcherTimer EndOfDayTimer;
        private DispatcherTimer FocusGuardTimer;
        private DispatcherTimer RemoteRestartTimer;
        /// <summary>
        /// Static, so the mutex object stays reachable for the whole run and keeps holding the
        /// single-instance name until OnExit or a remote EXE restart releases it.
        /// </summary>
        private static Mutex _mutex = null;
        /// <summary>
        /// Opened in StartCPUTimer and closed in OnExit. It stays null if the CPU timer never
        /// started, which is why OnExit closes it with a null-conditional call.
        /// </summary>
        private Computer _computer;
        private int _currentUsageMonth = 0;
        private bool IsEndOfDayPending = false;
        /// <summary>
        /// Mark which of the two daily end-of-day runs (after 21:45 and after 23:45) has already
        /// finished. Only the end-of-day timer sets them, and it clears both during the 00:00
        /// minute.
        /// </summary>
        private bool EndOfDay2145Done = false;
        private bool EndOfDay2345Done = false;
        private List<double> CPUTemps = new List<double>();

        /// <summary>
        /// Set by CheckForUpdateEvent once an update has downloaded. The navigation timer reads it
        /// every second and shuts the app down the first time it sees MenuPage.
        /// </summary>
        private bool _isUpdateDownloadedAndPending = false;

        public App()
        {
            // Registered in the constructor, before OnStartup runs, so that failures during
            // startup also reach the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        [LogAspect]
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the message is logged. The handler cannot keep the process alive, so this is a
            // last record before termination.
            if (e.ExceptionObject is Exception ex)
                LogHandler.Log($"Unhandled UI Exception: {ex.Message}");
        }

        [LogAspect]
        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            if (e.Exception?.InnerExceptions != null)
            {
                foreach (var ex in e.Exception.InnerExceptions)
                    LogHandler.Log($"Unobserved Task Exception: {ex.Message}");
            }
            // Marking the exception observed stops the runtime from treating the faulted task as
            // unhandled once it is finalized.
            e.SetObserved();
        }

        [LogAspect]
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // initiallyOwned is true, so the first instance both creates and owns the name. A
                // second launch gets isNewInstance false, shows a notice and shuts down before any
                // timer starts.
                _mutex = new Mutex(true, "SelfUI", out bool isNewInstance);
                if (!isNewInstance)
                {
                    System.Windows.Forms.MessageBox.Show("SelfUI is already running.", "Single Instance", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                // Runs before the device check, so it is called even on a first boot that ends at
                // BootPopup.
                HelperHandler.AutoBoot();
                // With saved device data, InitializePopup runs as a modal dialog before anything
                // below reads MainViewModel.Instance.Device. Without it, BootPopup is shown and
                // startup returns early: no timers start, the taskbar stays visible and
                // base.OnStartup is not called.
                if (LocalDBHandler.IsDeviceJsonExists())
                {
                    var popup = new View.InitializePopup();
                    popup.ShowDialog();
                }
                else
                {
                    var popup = new View.BootPopup();
                    popup.ShowDialog();

                    return;
                }

                // Set after the popup, so the version written here is not replaced by whatever the
                // popup loaded into Device.
                MainViewModel.Instance.Device.Version = HelperHandler.GetExecutingAssemblyVersion();
                MainViewModel.Instance.CurrentPage = new MenuPage();

                // Picks the country of the pass-photo menu whose code matches the device location,
                // compared in lower case, so "TR" matches "tr". Source stays unset when the device
                // has no pass-photo menu, and becomes null when no country matches.
                var passPhotoMenu = MainViewModel.Instance.Device.Menus.FirstOrDefault(f => f.Type == MENU_TYPES.PASSPHOTO);
                if (passPhotoMenu != null)
                    MainViewModel.Instance.Source = passPhotoMenu.Countries.FirstOrDefault(f => f.CountryCode.ToLower() == MainViewModel.Instance.Device.Location.ToLower());

                // Pairs with the "OFF" record written in OnExit, so the local database holds a
                // power-on/power-off history for this device.
                LocalDBHandler.AddBoot(MainViewModel.Instance.Device.Id, "ON");
                Player.SetVolume(MainViewModel.Instance.Device.Volume);

                // Timers start only after Device is populated, because their ticks read its Id,
                // PosType, Version and other fields.
                StartLocalDBTimer();
                StartNavigationTimer();
                StartAutoUpdateTimer();
                StartDeleteTimer();
                StartResetTimer();
                StartEndOfDayTimer();
                StartCPUTimer();
                StartFocusGuardTimer();
                StartRemoteRestartTimer();
                // Hidden last, after everything that can throw has run. OnExit shows it again.
                Taskbar.Hide();
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                LogHandler.Log("An error occurred in OnStartup: " + ex.Message);
                // A startup failure ends the app. Timers that had already started are stopped
                // later by OnExit.
                System.Windows.Application.Current.Shutdown();
            }
        }

        [LogAspect]
        protected override void OnExit(ExitEventArgs e)
        {
            StopAllTimers();

            // Closing the hardware monitor can throw during shutdown. Any error is ignored so that
            // the boot record and the taskbar restore below still run.
            try { _computer?.Close(); } catch { }

            MainViewModel.Instance.ClearCache();

            try
            {
                LocalDBHandler.AddBoot(MainViewModel.Instance.Device.Id, "OFF");
            }
            catch (Exception ex)
            {
                LogHandler.Log("An error occurred in OnExit: " + ex.Message);
            }
            Taskbar.Show();
            // Environment.Exit ends the process here, so the base.OnExit call after it is never
            // reached.
            Environment.Exit(0);
            base.OnExit(e);
        }

        private void StartFocusGuardTimer()
        {
            // Checks once a minute and acts only when the menu is shown with no popups open, so it
            // never pulls focus away from a dialog the user is working in.
            FocusGuardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            FocusGuardTimer.Tick += (s, e) =>
            {
                try
                {
                    // Sadece MainWindow (MenuPage) görünürken odak kontrolü yap
                    if (MainViewModel.Instance.CurrentPage is MenuPage && MainViewModel.Instance.ActivePopupCount == 0)
                    {
                        var mainWindow = System.Windows.Application.Current.MainWindow;
                        if (mainWindow != null && mainWindow.IsVisible)
                        {
                            var handle = new WindowInteropHelper(mainWindow).Handle;
                            var foreground = Win32Api.GetForegroundWindow();

                            // A zero handle means the window has no native handle yet. In that
                            // case, or when the window already has focus, nothing is done.
                            if (handle != IntPtr.Zero && handle != foreground)
                            {
                                LogHandler.Log("Uygulama odaktan çıktı (veya farklı masaüstüne geçildi). Odak zorla geri alınıyor...");

                                // SW_RESTORE brings back a minimized window before it is made the
                                // foreground window again.
                                Win32Api.ShowWindow(handle, Win32Api.SW_RESTORE);
                                Win32Api.SetForegroundWindow(handle);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Log("An error occurred in FocusGuardTimer: " + ex.Message);
                }
            };
            FocusGuardTimer.Start();
        }

        private void StartNavigationTimer()
        {
            NavigationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            NavigationTimer.Tick += (s, e) =>
            {
                try
                {
                    // An update install waits for the idle menu, so no customer session is cut
                    // off. The flag is cleared and this timer stopped before Shutdown, so the next
                    // tick cannot call Shutdown again.
                    if (_isUpdateDownloadedAndPending && MainViewModel.Instance.CurrentPage is MenuPage)
                    {
                        LogHandler.Log("Güncelleme hazır ve cihaz ana sayfada (boşta). Kurulum için yeniden başlatılıyor...");
                        _isUpdateDownloadedAndPending = false;
                        NavigationTimer.Stop();
                        System.Windows.Application.Current.Shutdown();
                        return;
                    }

                    // RemainTime counts seconds while a timed page is active. Example: at 3 it
                    // reaches 0 after three ticks, and the timeout popup opens.
                    if (!MainViewModel.Instance.IsRemainTimeEnable) return;
                    MainViewModel.Instance.RemainTime--;
                    if (MainViewModel.Instance.RemainTime <= 0)
                    {
                        // The timer is stopped before ShowDialog because the modal dialog pumps
                        // dispatcher messages. Without the stop, ticks would keep running during
                        // the popup and could open a second one.
                        NavigationTimer.Stop();
                        var popup = new RemainTimePopup();
                        popup.ShowDialog();
                        // Checked again after the popup closes. If the popup raised RemainTime
                        // above zero, the user stays on the current page; otherwise the app
                        // returns to the menu.
                        if (MainViewModel.Instance.RemainTime <= 0)
                        {
                            MainViewModel.Instance.CurrentPage = new MenuPage();
                            MainViewModel.Instance.PopupClosed();
                        }
                        NavigationTimer.Start();
                    }
                }
                catch (Exception ex) { LogHandler.Log("An error occurred in NavigationTimer: " + ex.Message); }
            };
            NavigationTimer.Start();
        }

        private void StartDeleteTimer()
        {
            DeleteTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            DeleteTimer.Tick += async (s, e) =>
            {
                DateTime currentTime = DateTime.Now;
                // Ticks every minute and acts only in the 10:00 and 12:00 minutes. The deletion
                // runs on the thread pool so file I/O does not block the UI dispatcher.
                if ((currentTime.Hour == 10 || currentTime.Hour == 12) && currentTime.Minute == 0)
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            string[] folders = {
                            Path.Combine(appData, "SelfUI", "Captureds"),
                            Path.Combine(appData, "SelfUI", "Print")
                        };

                            foreach (var folder in folders)
                            {
                                if (Directory.Exists(folder))
                                {
                                    // Only files directly inside each folder are removed;
                                    // subfolders are left alone. Each delete is wrapped on its
                                    // own, so one locked file does not stop the rest.
                                    foreach (var file in Directory.EnumerateFiles(folder))
                                        try { File.Delete(file); } catch { }
                                }
                            }
                        }
                        catch (Exception ex) { LogHandler.Log("An error occurred in DeleteTimer: " + ex.Message); }
                    });
                }
            };
            DeleteTimer.Start();
        }

        private void StartResetTimer()
        {
            ResetTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };

            ResetTimer.Tick += (s, e) =>
            {
                try
                {
                    DateTime currentTime = DateTime.Now;
                    // During the 01:00 minute, asks Windows for a restart after a 10-second delay
                    // and shuts the app down. The delay leaves time for OnExit to record "OFF" and
                    // show the taskbar again.
                    if (currentTime.Hour == 1 && currentTime.Minute == 0)
                    {
                        Process.Start("shutdown", "/r /t 10");
                        Application.Current.Shutdown();
                    }
                }
                catch (Exception ex) { LogHandler.Log("An error occurred in ResetTimer: " + ex.Message); }
            };
            ResetTimer.Start();
        }

        private void StartEndOfDayTimer()
        {
            EndOfDayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

            EndOfDayTimer.Tick += async (s, e) =>
            {
                try
                {
                    var now = DateTime.Now;
                    // Both flags are cleared during the midnight minute. Because the timer ticks
                    // every 30 seconds, at least one tick lands in that minute while the timer is
                    // running.
                    if (now.Hour == 0 && now.Minute == 0)
                    {
                        EndOfDay2145Done = false;
                        EndOfDay2345Done = false;
                    }

                    // Each run stays due from its start time until midnight. Example: at 22:10
                    // with EndOfDay2145Done false, shouldRun2145 is true and shouldRun2345 is
                    // false.
                    bool shouldRun2145 = !EndOfDay2145Done && (now.Hour > 21 || (now.Hour == 21 && now.Minute >= 45));
                    bool shouldRun2345 = !EndOfDay2345Done && (now.Hour > 23 || (now.Hour == 23 && now.Minute >= 45));

                    // Runs only while the device is idle on the menu. If a customer is on another
                    // page, the run waits for a later tick.
                    if ((shouldRun2145 || shouldRun2345) && MainViewModel.Instance.CurrentPage is MenuPage)
                    {

                        LogHandler.Log("Cihaz boşta, gün sonu başlatılıyor...");
                        // The timer waits while the end of day runs, so no tick starts a second one.
                        EndOfDayTimer.Stop();
                        try
                        {
                            // PAVO terminals run their own end-of-day call. Any other POS type is
                            // handled through a Hugin connection after FirstPosEndOfDayCompleted
                            // is reset to false.
                            if (MainViewModel.Instance.Device.PosType == POS_TYPES.PAVO)
                            {
                                await Task.Run(() => PavoHandlers.EndOfDayAsync());
                            }
                            else
                            {
                                MainViewModel.Instance.FirstPosEndOfDayCompleted = false;
                                var hugin_cts = new CancellationTokenSource();
                                await Task.Run(() => HuginHandler.ConnectAsync(hugin_cts.Token));
                            }
                            LogHandler.Log("Gün sonu tamamlandı.");
                        }
                        catch (Exception ex)
                        {
                            LogHandler.Log("Gün sonu sırasında hata: " + ex.Message);
                            // On failure the finally block still restarts the timer. The return
                            // skips setting the done flag, so the same run is tried again on a
                            // later idle tick.
                            return;
                        }
                        finally
                        {
                            EndOfDayTimer.Start();
                        }

                        // Only one flag is set per run. Example: at 23:50 with neither run done,
                        // this run marks 21:45; the tick 30 seconds later finds only 23:45 due and
                        // runs again.
                        if (shouldRun2145) EndOfDay2145Done = true;
                        else if (shouldRun2345) EndOfDay2345Done = true;
                    }
                }
                catch (Exception ex) { LogHandler.Log("EndOfDayTimer hata: " + ex.Message); }
            };
            EndOfDayTimer.Start();
        }

        private void StartLocalDBTimer()
        {
            LocalDBTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };

            LocalDBTimer.Tick += async (s, e) =>
            {
                // Sets the 5-minute interval again on every tick, so any other interval in force
                // before the tick is replaced.
                LocalDBTimer.Interval = TimeSpan.FromMinutes(5);
                try
                {
                    // Both the sync and the status report are skipped while offline. The next
                    // attempt comes five minutes later.
                    if (!await ApiHandler.CheckInternetAsync()) return;

                    await LocalDBHandler.SyncDatabaseAsync();
                    // Sends the device status fields to the API after the sync. CPUTemperature is
                    // the latest ten-minute average from the CPU timer, or its earlier value if no
                    // average has been produced yet.
                    await ApiHandler.UpdateAllAsync(AnydeskHandler.GetAnydeskId(), MainViewModel.Instance.Device.Version, MainViewModel.Instance.Device.RemainPaper, MainViewModel.Instance.Device.TerminalNo, MainViewModel.Instance.Device.Id, MainViewModel.Instance.CPUTemperature, MainViewModel.Instance.CPUModel, false, OperationSystemHandler.GetOperatingSystem());
                }
                catch (Exception ex) { LogHandler.Log("An error occurred in LocalDBTimer: " + ex.Message); }
            };
            LocalDBTimer.Start();
        }

        private void StartAutoUpdateTimer()
        {
            // The update library is configured once, before the timer first calls
            // AutoUpdater.Start, so every check uses these settings.
            AutoUpdater.Synchronous = false;
            AutoUpdater.Mandatory = true;
            AutoUpdater.UpdateMode = Mode.ForcedDownload;
            AutoUpdater.ReportErrors = false;
            AutoUpdater.RunUpdateAsAdmin = true;

            AutoUpdater.OpenDownloadPage = true;

            AutoUpdater.ParseUpdateInfoEvent += (args) =>
            {
                try
                {
                    // The remote data is a JSON array of entries with "version", "url" and an
                    // optional "mandatory". Only versions above the running assembly's version
                    // count as available.
                    var array = JArray.Parse(args.RemoteData);
                    Version currentDeviceVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    var availableUpdates = array
                        .Where(x => new Version(x["version"].ToString()) > currentDeviceVersion)
                        .OrderBy(x => new Version(x["version"].ToString()))
                        .ToList();

                    if (AutoUpdateTimer != null)
                    {
                        if (availableUpdates.Count > 1)
                        {
                            AutoUpdateTimer.Interval = TimeSpan.FromSeconds(10);
                        }
                        else
                        {
                            AutoUpdateTimer.Interval = TimeSpan.FromMinutes(5);
                        }
                    }

                    // Ordering by ascending version makes the device step through every
                    // intermediate release rather than jump straight to the newest one.
                    var nextUpdate = availableUpdates.FirstOrDefault();

                    if (nextUpdate != null)
                    {
                        args.UpdateInfo = new UpdateInfoEventArgs
                        {
                            CurrentVersion = nextUpdate["version"].ToString(),
                            DownloadURL = nextUpdate["url"].ToString(),
                            Mandatory = new Mandatory
                            {
                                Value = (nextUpdate["mandatory"] != null) ? (bool)nextUpdate["mandatory"] : true
                            }
                        };
                    }
                    else
                    {
                        // A null UpdateInfo tells the library that no update applies.
                        args.UpdateInfo = null;
                    }
                }
                catch (Exception ex) { LogHandler.Log("ParseUpdateInfoEvent Hata: " + ex.Message); }
            };

            AutoUpdater.CheckForUpdateEvent += (args) =>
            {
                // Download errors are not logged here because ReportErrors is off and only the
                // success path is handled. The restart to install happens later, through the flag
                // and the navigation timer.
                if (args.Error == null && args.IsUpdateAvailable)
                {
                    LogHandler.Log("Downloading Sequential Version: " + args.CurrentVersion);
                    bool downloadSuccessful = AutoUpdater.DownloadUpdate(args);
                    if (downloadSuccessful)
                    {
                        LogHandler.Log($"Downloaded New Version: {args.CurrentVersion}. Waiting for Kiosk to be idle on MenuPage to install...");
                        _isUpdateDownloadedAndPending = true;
                    }
                }
            };

            // Starts at 10 seconds so the first check comes soon after launch.
            // ParseUpdateInfoEvent then moves it to 10 seconds or 5 minutes depending on how many
            // versions are pending.
            AutoUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            AutoUpdateTimer.Tick += (s, e) =>
            {
                try
                {
                    // The ticks value makes each request URL unique, so a cached copy of the
                    // update list is not reused.
                    string timestamp = DateTime.Now.Ticks.ToString();
                    string url = $"{System.Configuration.ConfigurationManager.AppSettings["UpdateAddress"]}?t={timestamp}";

                    AutoUpdater.Start(url);
                }
                catch (Exception ex) { LogHandler.Log("An error occurred in AutoUpdateTimer: " + ex.Message); }
            };
            AutoUpdateTimer.Start();
        }

        private void StartCPUTimer()
        {
            _computer = new Computer { IsCpuEnabled = true };
            _computer.Open();

            // These two variables are captured by the tick lambda and persist across ticks. They
            // carry the one-minute readings and the start time of the current averaging window.
            List<double> minuteTemps = new List<double>();
            DateTime periodStart = DateTime.Now;

            CPUTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };

            CPUTimer.Tick += async (s, e) =>
            {
                // Sensor reads run on the thread pool. Ticks are a minute apart, so in practice
                // each read finishes before the next tick.
                await Task.Run(() =>
                {
                    try
                    {
                        double packageTemp = 0;
                        foreach (var hardware in _computer.Hardware)
                        {
                            if (hardware.HardwareType != HardwareType.Cpu) continue;
                            hardware.Update();

                            MainViewModel.Instance.CPUModel = hardware.Name;

                            foreach (var sub in hardware.SubHardware)
                            {
                                sub.Update();
                            }

                            // The first temperature sensor with a value on the CPU is used.
                            // Sub-hardware sensors are searched only when that gives nothing above
                            // zero, and the loops end at the first CPU that yields a reading.
                            foreach (var sensor in hardware.Sensors)
                            {
                                if (sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue)
                                {
                                    packageTemp = sensor.Value.Value;
                                    break;
                                }
                            }
                            if (packageTemp <= 0)
                            {
                                foreach (var sub in hardware.SubHardware)
                                {
                                    foreach (var sensor in sub.Sensors)
                                    {
                                        if (sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue)
                                        {
                                            packageTemp = sensor.Value.Value;
                                            break;
                                        }
                                    }
                                    if (packageTemp > 0) break;
                                }
                            }
                            if (packageTemp > 0) break;
                        }

                        // Readings of zero or below are never added, so they cannot pull the
                        // average down.
                        if (packageTemp <= 0) return;

                        minuteTemps.Add(packageTemp);

                        // Once ten minutes have passed, the window's readings are averaged and a
                        // new window starts. Example: ten readings averaging 54.5 give 54, because
                        // Convert.ToInt32 rounds a half to the even number.
                        if ((DateTime.Now - periodStart).TotalMinutes >= 10)
                        {
                            if (minuteTemps.Count > 0)
                            {
                                double average = minuteTemps.Average();
                                MainViewModel.Instance.CPUTemperature = Convert.ToInt32(average);
                                minuteTemps.Clear();
                                periodStart = DateTime.Now;
                            }
                        }
                    }
                    catch (Exception ex) { LogHandler.Log("CPU Timer hata: " + ex.Message); }
                });
            };
            CPUTimer.Start();
        }

        private void StartRemoteRestartTimer()
        {
            // Polls every five minutes and acts only on the idle menu. An OS restart command takes
            // priority over an EXE restart when both are set.
            RemoteRestartTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };

            RemoteRestartTimer.Tick += async (s, e) =>
            {
                try
                {
                    if (MainViewModel.Instance.Device == null) return;
                    // Sadece cihaz Ana Sayfadayken (MenuPage) restart al
                    if (!(MainViewModel.Instance.CurrentPage is View.MenuPage)) return;

                    // Nothing is requested while the device is busy on another page, so a pending
                    // command waits until the next idle poll.
                    var (exeRestart, osRestart) = await ApiHandler.CheckRestartCommandAsync(MainViewModel.Instance.Device.Id);

                    if (osRestart)
                    {
                        LogHandler.Log("Sunucudan OS Restart emri alındı. Cihaz komple yeniden başlatılıyor...");
                        RemoteRestartTimer.Stop();

                        // Windows'u zorla yeniden başlat (/f = force, /t 0 = hemen)
                        Process.Start(new ProcessStartInfo("shutdown", "/r /f /t 0")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        });
                        System.Windows.Application.Current.Shutdown();
                    }
                    else if (exeRestart)
                    {
                        LogHandler.Log("Sunucudan EXE Restart emri alındı. Uygulama yeniden başlatılıyor...");
                        RemoteRestartTimer.Stop();

                        // Sadece Kiosk yazılımını kapatıp açar; the new instance must find the
                        // single-instance mutex free.
                        var exePath = Process.GetCurrentProcess().MainModule.FileName;
                        // The tick continues on the dispatcher thread that acquired the mutex in
                        // OnStartup, so the release is made by the owning thread. Releasing before
                        // Process.Start lets the new instance pass the single-instance check.
                        _mutex.ReleaseMutex();
                        _mutex.Dispose();
                        Process.Start(exePath);
                        System.Windows.Application.Current.Shutdown();
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Log("An error occurred in RemoteRestartTimer: " + ex.Message);
                }
            };
            RemoteRestartTimer.Start();
        }

        private void StopAllTimers()
        {
            // Every timer is stopped with a null-conditional call, so this also works after an
            // early return from OnStartup, when none of them was created.
            LocalDBTimer?.Stop();
            NavigationTimer?.Stop();
            DeleteTimer?.Stop();
            ResetTimer?.Stop();
            EndOfDayTimer?.Stop();
            AutoUpdateTimer?.Stop();
            CPUTimer?.Stop();
            FocusGuardTimer?.Stop();
            RemoteRestartTimer?.Stop();
        }

        // --- YARDIMCI WIN32 API SINIFI (FOCUS GUARD İÇİN) ---
        internal static class Win32Api
        {
            /// <summary>
            /// Declarations of user32 window functions, used only by the focus guard to compare and
            /// restore the foreground window.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            /// <summary>
            /// The ShowWindow command value that restores a minimized window to its normal size and
            /// position.
            /// </summary>
            public const int SW_RESTORE = 9;
        }
    }
}
