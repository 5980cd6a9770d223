/*
 * Bound to MainViewModel. The constructor labels the dialog with the translated name of the
 * payment method, and a timer created on load closes it unless a button is pressed first. Every
 * exit stops the timer, and unload also unhooks it.
 */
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
    /// Asks whether to cancel the running payment: yes returns true, no (or 60 seconds without a
    /// choice) returns false and the payment page stays.
    /// </summary>
    public partial class CancelPaymentPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }

        public CancelPaymentPopup(PAYMENT_TYPES payment)
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            // Only CASH gets the "Cash" text; every other method, including BARCODE or FLASK, is
            // shown with the "Pos" key.
            PaymentText.Text = LanguageViewModel.Instance.Translate(payment == PAYMENT_TYPES.CASH ? "Cash" : "Pos");
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Timer == null)
            {
                // Guarded by the null check so repeated Loaded events do not start a second timer.
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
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
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            // True only tells the caller to cancel; this popup does not stop the payment itself.
            DialogResult = true;
            Close();
        }

        [LogAspect]
        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }
    }
}
