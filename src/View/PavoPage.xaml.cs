/*
 * Runs one card payment on a Pavo POS terminal when the page loads, then moves the kiosk to the
 * next page based on the result. StartPosAsync reads device info only when no serial number is
 * known, pairs the device, and charges the view model's remaining amount. On success it records
 * the transaction and usage in the background, shows a popup and opens a camera page. Every
 * failure shows a popup through ShowPosError and returns to MenuPage. Page_Unloaded reads
 * IsPaymentProcessCompleted, so leaving the page while a payment is pending triggers StopPosAsync.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.Handlers;
using Manager.PavoHandlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class PavoPage : Page
    {
        /// <summary>
        /// Set to false just before StartPaymentAsync and to true once it returns, so Page_Unloaded
        /// can tell whether the terminal may still be waiting for a card.
        /// </summary>
        public bool IsPaymentProcessCompleted { get; set; } = false;

        public PavoPage()
        {
            InitializeComponent();
            // The shared view model singleton also holds the amount, menu, barcode and current
            // page that the payment flow reads and writes.
            this.DataContext = MainViewModel.Instance;
            IsPaymentProcessCompleted = false;
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            backButton.Visibility = Visibility.Visible;
            // StartPosAsync catches its own exceptions, so failures show up as popups instead of
            // escaping this async void handler.
            await StartPosAsync();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancellation runs on a thread-pool task that is not awaited, so unloading does not
            // wait for the terminal to answer.
            if (IsPaymentProcessCompleted == false)
                Task.Run(() => StopPosAsync());
        }

        [LogAspect]
        private async Task StartPosAsync()
        {
            try
            {
                var amount = 0;

                Player.Play(SOUND_TYPES.POS);
                
                // A null response or a missing transaction handle ends the flow before pairing is
                // tried.
                if (string.IsNullOrEmpty(PavoHandlers.DeviceSerialNumber))
                {
                    var deviceInfo = await PavoHandlers.GetDeviceInfoAsync();
                    if (deviceInfo == null || deviceInfo.TransactionHandle == null)
                    {
                        LogHandler.Log("Pavo POS cihaz bilgisi alınamadı, bağlantı başarısız");
                        ShowPosError("Pavo POS cihaz bilgisi alınamadı, bağlantı başarısız");
                        return;
                    }
                    MainViewModel.Instance.Device.TerminalNo = deviceInfo.TransactionHandle.SerialNumber;
                }

                // Pairing runs on every attempt. A null result and a result with HasError are
                // reported separately, and the latter uses the device's own message when it has
                // one.
                var pair = await PavoHandlers.PairDeviceAsync();
                if (pair == null)
                {
                    LogHandler.Log("Pavo POS eşleştirme başarısız");
                    ShowPosError("Pavo POS eşleştirme başarısız");
                    return;
                }

                if (pair.HasError)
                {
                    var detail = !string.IsNullOrEmpty(pair.Message) ? pair.Message : "Pavo POS eşleştirme hatası oluştu.";
                    LogHandler.Log("Pavo POS hata: " + detail);
                    ShowPosError(detail);
                    return;
                }

                // The remaining amount is converted to an int before it is sent to the terminal
                // and stored with the card record.
                amount = Convert.ToInt32(MainViewModel.Instance.Remain);

                IsPaymentProcessCompleted = false;

                var payment = await PavoHandlers.StartPaymentAsync(amount, MainViewModel.Instance.Menu.Name, false);
                // Set as soon as the call returns, whatever the outcome, so a later unload does
                // not try to cancel a finished payment.
                IsPaymentProcessCompleted = true;

                if (payment == null)
                {
                    ShowPosError("Pavo POS ödeme yanıtı alınamadı.");
                    return;
                }

                // A response without Data goes straight back to MenuPage with no popup, while a
                // null response shows a system error.
                if (payment.Data == null)
                {
                    Application.Current.Dispatcher.Invoke((Action)(() => MainViewModel.Instance.CurrentPage = new MenuPage()));
                    return;
                }

                if (payment.Data.isSuccessful)
                {
                    // createDate is parsed once and later stored as two strings: a short date and
                    // a 24-hour HH:mm:ss time.
                    var parsedDate = Convert.ToDateTime(payment.Data.createDate);
                    var discounted = false;

                    if (MainViewModel.Instance.DiscountAmount > 0)
                        discounted = true;

                    // These database writes run on a background task that is not awaited, so
                    // navigation goes ahead without waiting for them.
                    Task.Run(() =>
                    {
                        LocalDBHandler.AddCreditCard(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu,
                            amount,
                            payment.Data.cardNo,
                            payment.TransactionHandle.SerialNumber,
                            payment.Data.batchNo,
                            payment.Data.authorizationCode,
                            parsedDate.Date.ToShortDateString(),
                            parsedDate.ToString("HH:mm:ss"),
                            payment.Data.retrievalReferenceNo,
                            payment.Data.merchant,
                            payment.Data.acquirerId,
                            payment.Data.cardReaderSlotText,
                            payment.Data.cardType,
                            payment.Data.cardTypeText,
                            false,
                            discounted);

                        LocalDBHandler.AddMenuUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu.Name);

                        if (MainViewModel.Instance.Destination != null)
                        {
                            LocalDBHandler.AddCountryUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Destination.CountryCode);
                        }
                    });
                    // Dispatcher.Invoke blocks until ShowDialog closes, so the barcode handling
                    // and navigation below wait for the success popup.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var successPopup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess, "", 5);
                        successPopup.ShowDialog();
                    });

                    if (MainViewModel.Instance.Barcode != null && MainViewModel.Instance.Barcode.IsActive == 1)
                    {
                        // A barcode with Id 0 is still recorded locally but is not reported to the
                        // API.
                        if (MainViewModel.Instance.Barcode.Id != 0)
                        { 
                            await ApiHandler.UseBarcodeAsync(MainViewModel.Instance.Barcode.Id, MainViewModel.Instance.Device.Id);
                        }

                        Task.Run(() => LocalDBHandler.AddBarcode(
                            MainViewModel.Instance.Device.Id,
                            MainViewModel.Instance.Menu.Name,
                            MainViewModel.Instance.Barcode.Barcode,
                            "JALRAFEN"));
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Passport-photo menus open the biometric camera page, and every other
                        // menu type opens the regular camera page.
                        if (MainViewModel.Instance.Menu.Type == MENU_TYPES.PASSPHOTO)
                            MainViewModel.Instance.CurrentPage = new BiometricCameraPage();
                        else
                            MainViewModel.Instance.CurrentPage = new CameraPage();

                        MainViewModel.Instance.IsFlowCompleted = true;
                    });
                }
                else
                {
                    // Any unsuccessful result shows an abort popup, clears IsFlowCompleted and
                    // returns to the menu.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var paymentError = new NotificationPopup(NOTIFICATION_TYPES.PaymentAbort, "", 5);
                        paymentError.ShowDialog();
                        MainViewModel.Instance.IsFlowCompleted = false;
                        MainViewModel.Instance.CurrentPage = new MenuPage();
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception in the flow, including a createDate parse failure or an amount
                // conversion failure, is logged and then shown through ShowPosError.
                var err = ex.Message;
                LogHandler.Log("Pavo POS genel hata: " + err, false);
                ShowPosError("Pavo POS genel hata: " + err);
            }
        }

        [LogAspect]
        private async Task StopPosAsync()
        {
            try
            {
                // A cancellation failure is only logged, because the page is already unloading.
                await PavoHandlers.CancelPaymentAsync();
            }
            catch (Exception ex)
            {
                LogHandler.Log("StopPos error: " + ex.Message, false);
            }
        }

        [LogAspect]
        private void ShowPosError(string message)
        {
            // Invoke lets this be called from background continuations. It blocks until the popup
            // is closed and then navigates to the menu.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var posError = new NotificationPopup(NOTIFICATION_TYPES.SystemError, message, 5);
                posError.ShowDialog();
                MainViewModel.Instance.CurrentPage = new MenuPage();
            });
        }
    }
}
