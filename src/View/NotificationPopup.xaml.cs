/*
 * Shows a notification popup whose content is chosen by a notification type, then counts down once
 * per second and closes itself with a true dialog result when the count reaches zero. The
 * constructor fills in the layout, Window_Loaded starts the timer, Timer_Tick lowers the shared
 * remaining-seconds counter and updates the display, and Window_Unloaded stops and detaches the
 * timer.
 */
using SelfUI.Base;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Threading;
using SelfUI.Enums;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for NotificationPopup.xaml
    /// </summary>
    public partial class NotificationPopup : BasePopup
    {
        /// <summary>
        /// Null until the window loads and again after it unloads; the null check in Window_Loaded
        /// stops a repeated Loaded event from starting a second timer.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left before the popup closes itself; with the default of 5, the ticks show 4, 3,
        /// 2, 1, 0, and the fifth tick closes the window.
        /// </summary>
        private int _remainingSeconds;

        public NotificationPopup(NOTIFICATION_TYPES type, string message = "", int timeoutSeconds = 5)
        {
            InitializeComponent();
            _remainingSeconds = timeoutSeconds;
            // Runs after InitializeComponent because the named layout elements exist only once the
            // XAML is loaded.
            ConfigureLayout(type, message);
        }

        [LogAspect]
        private void ConfigureLayout(NOTIFICATION_TYPES type, string message)
        {
            // A failure such as a missing image or a null device is logged, and the popup keeps
            // whatever parts were already set; types without a case leave both layouts hidden.
            try
            {
                switch (type)
                {
                    case NOTIFICATION_TYPES.PaymentSuccess:
                        SimpleLayout.Visibility = Visibility.Visible;
                        SimpleIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/General/accept.png"));
                        SimpleText.Text = LanguageViewModel.Instance.Translate("PaymentSuccess");
                        break;

                    case NOTIFICATION_TYPES.PaymentAbort:
                        SimpleLayout.Visibility = Visibility.Visible;
                        SimpleIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/General/abort.png"));
                        SimpleText.Text = LanguageViewModel.Instance.Translate("PaymentError");
                        break;

                    case NOTIFICATION_TYPES.BarcodeError:
                        SimpleLayout.Visibility = Visibility.Visible;
                        SimpleIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/General/abort.png"));
                        // Shows the caller's message as given, while the payment cases use
                        // translated text.
                        SimpleText.Text = message;
                        break;

                    case NOTIFICATION_TYPES.SystemError:
                        SupportLayout.Visibility = Visibility.Visible;
                        SupportTitleText.Text = LanguageViewModel.Instance.Translate("WhatsAppSupport");
                        SupportErrorText.Text = message;
                        SupportPhoneText.Text = "+90 555 000 00 00";
                        WhatsAppQR.Source = ImageHandler.GenerateWhatsAppQR("905550000000",
                            "Merhaba, " + MainViewModel.Instance.Device.DeviceName + " kabininden size ulaşıyorum, desteğe ihtiyacım var. Yardımcı olur musunuz?");
                        break;
                }
            }
            catch (Exception ex) { LogHandler.Log("Error configuring NotificationPopup: " + ex.Message, false); }
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Unsubscribing and clearing the field lets a later Loaded event build a fresh
                // timer.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // Using <= means a timeout of zero or below still closes the popup on the first tick.
            if (_remainingSeconds <= 0)
            {
                if (Timer != null) Timer.Stop();
                // A caller of ShowDialog receives true when the countdown runs out.
                this.DialogResult = true;
                this.Close();
            }
        }
    }
}
