using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Telefondan fotoğraf yükleme: cihazın yükleme adresinin QR'ını gösterir, fotoğraf gelene ya da
    /// süre dolana kadar sunucuyu yoklar. Oturumda gereken fotoğraflar gelince true, süre dolar ya da
    /// iptal edilirse false.
    /// </summary>
    public partial class PhoneUploadPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private const int CountdownSeconds = 120;
        private int _remainingSeconds = CountdownSeconds;
        private bool _isChecking = false;

        public PhoneUploadPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainViewModel.Instance.PhoneQR = ImageHandler.GenerateQRImage(ApiHandler.GetPhoneUploadUrl(MainViewModel.Instance.Device.Id));
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PhoneUploadPopup)} QR: {ex.Message}", false);
            }

            CountdownText.Text = _remainingSeconds.ToString();
            if (Timer == null)
            {
                Timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        /// <summary>
        /// Every second counts down and, unless a check is still running, asks the server whether
        /// the phone has sent a photo. A photo is handled as a camera shot.
        /// </summary>
        [LogAspect]
        private async void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            CountdownText.Text = _remainingSeconds.ToString();
            if (_remainingSeconds <= 0)
            {
                StopTimer();
                DialogResult = false;
                Close();
                return;
            }

            if (_isChecking) return;
            _isChecking = true;
            try
            {
                byte[] photo = await ApiHandler.GetPhoneUploadAsync(MainViewModel.Instance.Device.Id);
                // Closed by cancel or timeout while the request was running.
                if (Timer == null || photo == null) return;

                Timer.Stop();
                MainViewModel.Instance.AddUploadedPhoto(photo);
                // The popup stays open until the session has the photos the camera page moves on
                // at: one for PASSPHOTO, nine otherwise.
                int needed = MainViewModel.Instance.Menu.Type == MENU_TYPES.PASSPHOTO ? 1 : 9;
                if (MainViewModel.Instance.Captureds.Count >= needed)
                {
                    StopTimer();
                    DialogResult = true;
                    Close();
                    return;
                }
                _remainingSeconds = CountdownSeconds;
                CountdownText.Text = _remainingSeconds.ToString();
                Timer.Start();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PhoneUploadPopup)} poll: {ex.Message}", false);
            }
            finally
            {
                _isChecking = false;
            }
        }

        [LogAspect]
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopTimer();
            DialogResult = false;
            Close();
        }

        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }
    }
}
