/*
 * Hosts the cash page, which on load hides the back button, plays the cash sound and connects
 * through ValidatorHandler. If the connection reports failure or throws, the page logs it, shows a
 * system error popup and navigates back to MenuPage through the shared MainViewModel. A
 * five-second timer reveals the back button once. Unloading stops the timer and disconnects in the
 * background.
 */
using Manager.ValidatorHandlers;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class CashPage : Page
    {
        /// <summary>
        /// Null between an unload and the next load, so only one timer and one Tick handler exist
        /// at a time.
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        public CashPage()
        {
            InitializeComponent();
            // The shared view model is also what the page uses to navigate away by setting
            // CurrentPage.
            DataContext = MainViewModel.Instance;
        }

        #region Events

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            backButton.Visibility = Visibility.Hidden;
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }

            try
            {
                Player.Play(SOUND_TYPES.CASH);

                var connectResult = ValidatorHandler.Connect();

                if (!connectResult.Success)
                {
                    LogHandler.Log("Para sayma cihazı hatası: " + connectResult.Message, true);

                    var notification = new NotificationPopup(NOTIFICATION_TYPES.SystemError, connectResult.Message, 5);
                    // ShowDialog blocks until the popup closes, so navigation to MenuPage happens
                    // only after it is dismissed.
                    notification.ShowDialog();

                    MainViewModel.Instance.CurrentPage = new MenuPage();
                }
            }
            catch (Exception exception)
            {
                LogHandler.Log("An error occurred in StartValidator: " + exception.Message, false);

                var notification = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Nakit ünitesi başlatılamadı.", 5);
                notification.ShowDialog();

                MainViewModel.Instance.CurrentPage = new MenuPage();
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer fire once, five seconds after load.
            if (Timer != null)
                Timer.Stop();

            backButton.Visibility = Visibility.Visible;
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                // Clearing the field lets the next Page_Loaded build a fresh timer.
                Timer = null;
            }

            // Para sayma cihazı iptal.
            try
            {
                // Disconnect runs on a thread-pool thread so unloading does not wait for it. The
                // catch covers only starting that task.
                Task.Run(() => ValidatorHandler.Disconnect());
            }
            catch (Exception exception)
            {
                LogHandler.Log("An error occurred in StopValidator: " + exception.Message, false);
            }
        }

        #endregion
    }
}
