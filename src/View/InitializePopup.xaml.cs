/*
 * Runs the startup sequence behind a progress window and then opens the main page. On load it
 * refreshes local device data when an internet check passes, reads the device record into the
 * shared main view model, and exits the application if no device is available. It then starts six
 * hardware and template checks in parallel on the thread pool and waits for all of them or 30
 * seconds, whichever comes first. Each check calls UpdateProgress exactly once from its finally
 * block, so the shared step counter reaches the fixed total of seven together with the
 * synchronisation step.
 */
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for InitializePopup.xaml
    /// </summary>
    public partial class InitializePopup : Window
    {
        /// <summary>
        /// Seven progress steps: the data-synchronisation step plus the six parallel checks, each
        /// calling UpdateProgress once.
        /// </summary>
        private readonly int _totalSteps = 7;
        /// <summary>
        /// Shared by all worker tasks and only changed through Interlocked in UpdateProgress.
        /// </summary>
        private int _completedSteps = 0;

        public InitializePopup()
        {
            InitializeComponent();
            // The window's bindings resolve against the shared main view model singleton, the same
            // instance the startup work fills in.
            this.DataContext = ViewModel.MainViewModel.Instance;
        }

        /// <summary>
        /// Advances the step counter and shows the new percentage and message. It is safe to call
        /// from any thread because the UI controls are only touched through the dispatcher.
        /// </summary>
        private void UpdateProgress(string statusMessage)
        {
            // Atomic increment because several worker tasks can finish at the same moment, and a
            // plain ++ could lose a step.
            int currentStep = System.Threading.Interlocked.Increment(ref _completedSteps);
            // The double division keeps the fraction before truncation. For example, after 3 of 7
            // steps, 3 / 7 * 100 ≈ 42.86, shown as 42. At step 7 it gives exactly 100.
            int percentage = (int)((double)currentStep / _totalSteps * 100);

            // Invoke blocks the calling worker until the UI thread has applied the update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadingProgress.Value = percentage;
                ProgressText.Text = $"%{percentage}";
                StatusText.Text = statusMessage;
            });
        }

        /// <summary>
        /// The async void handler runs the whole startup. Any exception that escapes the inner
        /// handlers lands in the outer catch, is logged, and leaves this window open with no main
        /// page.
        /// </summary>
        [Handlers.LogAspect]
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The awaits inside use ConfigureAwait(false), but this outer await does not, so
                // the code after it resumes on the UI thread and can show dialogs or shut down.
                await Task.Run(async () =>
                {
                    try
                    {
                        // When the check fails, the refresh is skipped and the device is read from
                        // whatever local data already exists.
                        if (await ApiHandler.CheckInternetAsync().ConfigureAwait(false))
                        {
                            LogHandler.Log("Internet connection detected. Saving tables data as JSON.");
                            // The local device id selects which tables are saved as JSON before
                            // the device is re-read below.
                            int deviceId = LocalDBHandler.GetDeviceId();
                            await LocalDBHandler.SaveTablesDataAsJsonAsync(deviceId).ConfigureAwait(false);
                            LogHandler.Log("Device data updated from database.");
                        }

                        // This assignment replaces the shared Device for every later step. If it
                        // throws, the catch below swallows the error and Device keeps its previous
                        // value.
                        ViewModel.MainViewModel.Instance.Device = LocalDBHandler.GetDevice();
                        var deviceLanguage = ViewModel.MainViewModel.Instance.Device?.Language?.LanguageCode;
                        // The current language is only overwritten when the device supplies a
                        // non-empty language code.
                        if (!string.IsNullOrEmpty(deviceLanguage)) ViewModel.LanguageViewModel.Instance.CurrentLanguage = deviceLanguage;
                        LogHandler.Log("Device data loaded");
                    }
                    catch (Exception ex)
                    {
                        // Failures here are logged but not rethrown, so startup continues to the
                        // null-device check.
                        LogHandler.Log("An error occurred while checking internet or saving data: " + ex.Message);
                    }
                    finally
                    {
                        // Runs on success or failure, so the first of the seven steps is always
                        // counted.
                        UpdateProgress("Veritabanı senkronizasyonu sağlandı.");
                    }
                });

                // Every parallel check below dereferences Device, so a missing device stops
                // startup here.
                if (ViewModel.MainViewModel.Instance.Device == null)
                {
                    LogHandler.Log("Cihaz bilgileri sunucudan alınamadı.");
                    // The notification is shown modally with a value of 15 as its last argument,
                    // and shutdown follows once the dialog returns.
                    var notification = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Cihaz bilgileri okunamadı. Lütfen Boot kurulumunu yapın.", 15);
                    notification.ShowDialog();
                    Application.Current.Shutdown();
                    return;
                }

                LogHandler.Log("Paralel donanım testleri başlatılıyor...");

                // This task has no catch, so an exception from template initialization faults the
                // task. WhenAny further down does not rethrow it.
                var templateTask = Task.Run(async () =>
                {
                    try
                    {
                        LogHandler.Log("Template initialization started.");
                        // The shared Device is passed to template initialization while the other
                        // tasks read the same object concurrently.
                        await TemplateHandler.InitializeDeviceAsync(ViewModel.MainViewModel.Instance.Device).ConfigureAwait(false);
                        LogHandler.Log("Template initialization completed.");
                    }
                    finally
                    {
                        UpdateProgress("Arayüz şablonları hazırlandı.");
                    }
                });

                // Validator setup only runs when at least one menu offers a cash payment.
                var validatorTask = Task.Run(() =>
                {
                    try
                    {
                        LogHandler.Log("Validator initialization started.");
                        // Any(...) across menus and their payments: a single CASH payment type on
                        // any menu is enough.
                        var isCashExist = ViewModel.MainViewModel.Instance.Device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH));
                        if (isCashExist)
                        {
                            try
                            {
                                Manager.ValidatorHandlers.ValidatorHandler.Init();
                                // The handler is removed before it is added, so running this code
                                // again keeps only one subscription to Stacked.
                                Manager.ValidatorHandlers.ValidatorHandler.Validator.Stacked -= ViewModel.MainViewModel.Instance.OnStacked;
                                Manager.ValidatorHandlers.ValidatorHandler.Validator.Stacked += ViewModel.MainViewModel.Instance.OnStacked;

                                // Search reports failure through its result rather than an
                                // exception. Both paths are logged, and neither stops startup.
                                var cashResult = Manager.ValidatorHandlers.ValidatorHandler.Search();
                                if (!cashResult.Success) LogHandler.Log("Para sayma cihazı hatası: " + cashResult.Message, true);
                                else LogHandler.Log("Validator initialization completed successfully.");
                            }
                            catch (Exception ex)
                            {
                                LogHandler.Log("Para sayma cihazına bağlanılamadı: " + ex.Message, true);
                            }
                        }
                    }
                    finally
                    {
                        UpdateProgress("Para okuyucu (Validator) kontrol edildi.");
                    }
                });

                // POS setup runs only when some menu has a POS payment. The device's POS type then
                // picks the Hugin or Pavo path, and any other type does nothing.
                var posTask = Task.Run(async () =>
                {
                    try
                    {
                        LogHandler.Log("POS initialization started.");
                        var isPosExist = ViewModel.MainViewModel.Instance.Device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.POS));
                        if (isPosExist)
                        {
                            if (ViewModel.MainViewModel.Instance.Device.PosType == POS_TYPES.HUGIN)
                            {
                                try
                                {
                                    Manager.HuginHandlers.HuginHandler.Init();
                                    // As with the validator, the four handlers are unsubscribed
                                    // first so that repeated initialization does not register
                                    // duplicates.
                                    Manager.HuginHandlers.HuginHandler.Connected -= ViewModel.MainViewModel.Instance.Connected;
                                    Manager.HuginHandlers.HuginHandler.PaymentHandler -= ViewModel.MainViewModel.Instance.PaymentHandler;
                                    Manager.HuginHandlers.HuginHandler.ExceptionHandler -= ViewModel.MainViewModel.Instance.ExceptionHandler;
                                    Manager.HuginHandlers.HuginHandler.EndOfDayCompleted -= ViewModel.MainViewModel.Instance.EndOfDayCompleted;
                                    Manager.HuginHandlers.HuginHandler.Connected += ViewModel.MainViewModel.Instance.Connected;
                                    Manager.HuginHandlers.HuginHandler.PaymentHandler += ViewModel.MainViewModel.Instance.PaymentHandler;
                                    Manager.HuginHandlers.HuginHandler.ExceptionHandler += ViewModel.MainViewModel.Instance.ExceptionHandler;
                                    Manager.HuginHandlers.HuginHandler.EndOfDayCompleted += ViewModel.MainViewModel.Instance.EndOfDayCompleted;

                                    // The token cancels ConnectAsync after 15 seconds, well inside
                                    // the overall 30-second wait. Cancellation is caught
                                    // separately below to log a timeout message.
                                    var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                                    await Manager.HuginHandlers.HuginHandler.ConnectAsync(cts.Token).ConfigureAwait(false);

                                    LogHandler.Log("Hugin POS initialization completed successfully.");
                                }
                                catch (System.OperationCanceledException)
                                {
                                    LogHandler.Log("Hugin POS bağlantısı zaman aşımına uğradı (15s). Cihaz kapalı veya ağda bulunamadı.", true);
                                }
                                catch (Exception ex)
                                {
                                    LogHandler.Log("Hugin POS hatası: " + ex.Message, true);
                                }
                            }
                            else if (ViewModel.MainViewModel.Instance.Device.PosType == POS_TYPES.PAVO)
                            {
                                try
                                {
                                    LogHandler.Log("Pavo POS başlatılıyor...");
                                    // Pavo startup is a chain: device info, then pairing, then
                                    // end-of-day. Each step only runs if the previous one produced
                                    // a non-null result. A null device info ends the chain without
                                    // a log entry.
                                    var deviceInfoResult = await Manager.PavoHandlers.PavoHandlers.GetDeviceInfoAsync().ConfigureAwait(false);
                                    if (deviceInfoResult != null && deviceInfoResult.TransactionHandle != null)
                                    {
                                        // The terminal number is taken from the serial number in
                                        // the device info response and written onto the shared
                                        // Device.
                                        ViewModel.MainViewModel.Instance.Device.TerminalNo = deviceInfoResult.TransactionHandle.SerialNumber;
                                        var pairResult = await Manager.PavoHandlers.PavoHandlers.PairDeviceAsync().ConfigureAwait(false);
                                        if (pairResult == null)
                                        {
                                            LogHandler.Log("Pavo POS eşleştirme başarısız.", true);
                                        }
                                        else
                                        {
                                            LogHandler.Log("Pavo POS eşleştirme başarılı.");
                                            // End-of-day only follows a successful pairing, and
                                            // its failure is logged without the error flag used
                                            // elsewhere.
                                            var eodResult = await Manager.PavoHandlers.PavoHandlers.EndOfDayAsync().ConfigureAwait(false);
                                            if (eodResult == null) LogHandler.Log("Pavo POS gün sonu işlemi başarısız.");
                                            else LogHandler.Log("Pavo POS gün sonu işlemi başarıyla tamamlandı.");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogHandler.Log("Pavo POS başlatma hatası: " + ex.Message, true);
                                }
                            }
                        }
                    }
                    finally
                    {
                        UpdateProgress("POS terminali bağlantısı tamamlandı.");
                    }
                });

                // Light setup reads Device.Light and handles only the Arduino and Raspberry Pi
                // types. Other types pass straight through to the progress update.
                var lightTask = Task.Run(async () =>
                {
                    try
                    {
                        LogHandler.Log("Light initialization started.");
                        var lightModel = ViewModel.MainViewModel.Instance.Device.Light;
                        try
                        {
                            if (lightModel.Type == LIGHT_TYPES.ARDUINO)
                            {
                                // For Arduino, the port must be found before the hex file is
                                // loaded. Each failure is logged with its result message and ends
                                // the light setup.
                                var arduinoPortResult = Manager.ArduinoHandlers.ArduinoHandler.Search();
                                if (arduinoPortResult.Success)
                                {
                                    var arduinoHexResult = Manager.ArduinoHandlers.ArduinoHandler.LoadHex();
                                    if (arduinoHexResult.Success)
                                    {
                                        // Waits 3 seconds after the hex load before the first
                                        // flash is sent.
                                        await Task.Delay(3000).ConfigureAwait(false);
                                        ViewModel.MainViewModel.Instance.FlashLight();
                                        LogHandler.Log("Arduino light initialized successfully.");
                                    }
                                    else LogHandler.Log("Arduino hex hatası: " + arduinoHexResult.Message, true);
                                }
                                else LogHandler.Log("Arduino hatası : " + arduinoPortResult.Message, true);
                            }
                            else if (lightModel.Type == LIGHT_TYPES.RASPI)
                            {
                                // The Raspberry Pi path needs no search or load step and flashes
                                // immediately.
                                ViewModel.MainViewModel.Instance.FlashLight();
                                LogHandler.Log("Raspberry Pi light initialized successfully.");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHandler.Log("Işık cihazına bağlanılamadı: " + ex.Message, true);
                        }
                    }
                    finally
                    {
                        UpdateProgress("Aydınlatma sistemi aktif edildi.");
                    }
                });

                // The printer check retries a transient failure up to three times. Success is
                // recorded only after a check reports it.
                var printerTask = Task.Run(async () =>
                {
                    try
                    {
                        LogHandler.Log("Yazıcı başlatma işlemi başladı.");
                        var printerModel = ViewModel.MainViewModel.Instance.Device.Printer;

                        // These hold the latest attempt's result, so after three failures
                        // lastError is the last message seen.
                        bool isConnected = false;
                        int paperCount = 0;
                        string lastError = "";

                        // Geçici hata tolerans sistemi (3 deneme, aralarında 5sn gecikme)
                        for (int i = 0; i < 3; i++)
                        {
                            // Only KODAK is tested by type. Every other printer type goes to the
                            // DNP handler.
                            if (printerModel.Type == PRINTER_TYPES.KODAK)
                            {
                                var result = Manager.KodakHandlers.KodakHandler.Check();
                                isConnected = result.Success;
                                paperCount = result.Count;
                                lastError = result.Message;
                            }
                            else
                            {
                                var result = Manager.DnpHandlers.DnpHandler.Check();
                                isConnected = result.Success;
                                paperCount = result.Count;
                                lastError = result.Message;
                            }

                            // The first successful check ends the loop, so at most one success is
                            // recorded.
                            if (isConnected)
                            {
                                break; // Başarılıysa döngüyü anında sonlandır
                            }

                            // The delay only comes between attempts, not after the third. Three
                            // failures therefore cost two 5-second waits (10 seconds) plus the
                            // check times.
                            if (i < 2) await Task.Delay(5000).ConfigureAwait(false);
                        }

                        if (isConnected)
                        {
                            // RemainPaper is set through the dispatcher, so the change to this
                            // shared view-model property is made on the UI thread.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                ViewModel.MainViewModel.Instance.Device.RemainPaper = paperCount;
                            });
                            LogHandler.Log($"{printerModel.Type} yazıcı başarıyla başlatıldı.");
                        }
                        else
                        {
                            LogHandler.Log($"Yazıcı hatası: {printerModel.Type} cihazına bağlanılamadı. Detay: {lastError}", true);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHandler.Log("Yazıcı kontrolü sırasında kritik hata oluştu: " + ex.Message, true);
                    }
                    finally
                    {
                        UpdateProgress("Yazıcı durumu denetlendi.");
                    }
                });

                // The camera check only acts for Logitech cameras. It has no catch, so a throw
                // faults this task, and the finally still counts the step.
                var cameraTask = Task.Run(() =>
                {
                    try
                    {
                        LogHandler.Log("Camera session initialization started.");
                        var device = ViewModel.MainViewModel.Instance.Device;
                        if (device.Camera.Type == CAMERA_TYPES.LOGITECH)
                        {
                            // Connects to camera index 0 with the recovery option turned off. A
                            // failed result is logged instead of thrown.
                            var result = Manager.CameraHandlers.LogitechCameraHandler.Instance.Connect(0, showRecovery: false);
                            if (result.Success)
                            {
                                // The device's stored Logitech settings are applied in this fixed
                                // argument order while the camera is connected.
                                Manager.CameraHandlers.LogitechCameraHandler.Instance.Settings(
                                    device.Camera.LogitechAntiFlickerMode,
                                    device.Camera.LogitechAutoFocus,
                                    device.Camera.LogitechAutoExposure,
                                    device.Camera.LogitechExposure,
                                    device.Camera.LogitechGain,
                                    device.Camera.LogitechAutoWhiteBalance,
                                    device.Camera.LogitechWhiteBalanceTemperature,
                                    device.Camera.LogitechBrightness,
                                    device.Camera.LogitechContrast,
                                    device.Camera.LogitechSaturation,
                                    device.Camera.LogitechSharpness);

                                // The camera is disconnected right after the settings are applied,
                                // so this check does not keep it open.
                                Manager.CameraHandlers.LogitechCameraHandler.Instance.Disconnect();
                                LogHandler.Log("Camera tested and settings applied successfully.");
                            }
                            else
                            {
                                LogHandler.Log("Logitech kamera hatası: " + result.Message, true);
                            }
                        }
                    }
                    finally
                    {
                        UpdateProgress("Kamera modülü başlatıldı.");
                    }
                });

                // WhenAll completes only when all six tasks finish, whether they succeed or fault.
                // The 30-second delay caps how long startup waits.
                var allValidationTasks = Task.WhenAll(templateTask, validatorTask, posTask, lightTask, printerTask, cameraTask);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30)); // TÜM DONANIM TESTLERİ MAKSİMUM 30 SANİYEDİR!

                // WhenAny returns the task that finished first and does not rethrow a fault from
                // WhenAll, so a failing check never stops startup here.
                var finishedTask = await Task.WhenAny(allValidationTasks, timeoutTask);

                // On timeout, the tasks that have not finished keep running in the background.
                // Only their names are collected and logged.
                if (finishedTask == timeoutTask)
                {
                    // Zaman aşımı oluşmuşsa hangi testin cevap vermediğini yakala
                    List<string> stuckTasks = new List<string>();
                    // IsCompleted is read once per task, so a task that finishes between these
                    // checks may or may not be listed.
                    if (!templateTask.IsCompleted) stuckTasks.Add("Arayüz Şablonları");
                    if (!validatorTask.IsCompleted) stuckTasks.Add("Para Okuyucu (Validator)");
                    if (!posTask.IsCompleted) stuckTasks.Add("POS Cihazı");
                    if (!lightTask.IsCompleted) stuckTasks.Add("Aydınlatma (Light)");
                    if (!printerTask.IsCompleted) stuckTasks.Add("Yazıcı");
                    if (!cameraTask.IsCompleted) stuckTasks.Add("Kamera");

                    string stuckTasksStr = string.Join(", ", stuckTasks);
                    // The joined list might read, for example, "POS Cihazı, Yazıcı" when those two
                    // checks were still running at the 30-second mark.
                    LogHandler.Log($"{stuckTasksStr} 30 saniye içinde yanıt vermedi. Sistem kilitlenmesini önlemek için zorla başlatılıyor!", true);
                }

                // Bütünlükle ekranı %100 tamamlandı olarak işaretle
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Progress is forced to 100 here because a timeout can leave the counter below
                    // seven.
                    LoadingProgress.Value = 100;
                    ProgressText.Text = "%100";
                    StatusText.Text = "Sistem hazır, başlatılıyor...";
                });

                LogHandler.Log("Paralel donanım testleri süreci sonlandı!");
                // This short pause keeps the 100% state on screen before the window changes. It
                // resumes on the UI thread, which creates the main page below.
                await Task.Delay(800); // Kullanıcı %100 durumunu görsün diye kısa bir bekleme payı ekliyoruz

                // The main page is created and shown before this popup is closed.
                var win = new MainPage();
                win.Show();
                Close();
            }
            catch (Exception ex)
            {
                // Only errors not caught inside the tasks end up here. The handler logs them
                // without showing the main page or shutting down.
                LogHandler.Log($"Program yüklenirken beklenmedik bir hata oluştu: {ex.Message}", true);
            }
        }
    }
}
