/*
 * Bound to the shared MainViewModel. A DispatcherTimer created when the window loads and torn down
 * when it unloads drives the timeout, and every way out stops it first, so a late tick cannot set
 * DialogResult while the window is closing.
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
    /// Shows the chosen menu and asks to go on: accept opens the payment page and returns true,
    /// cancel (or 60 seconds without a choice) returns false.
    /// </summary>
    public partial class AcceptMenuPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }

        public AcceptMenuPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Guarded so repeated Loaded events do not create a second timer or subscribe twice.
            if (Timer == null)
            {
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
                // Unsubscribing and clearing the field drop the link between the timer and this
                // window.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (Timer != null) Timer.Stop();
            // Setting DialogResult requires the popup to have been opened with ShowDialog, and it
            // makes that call return false.
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            // The page is switched before the dialog closes, so the payment page is already in
            // place when ShowDialog returns true to the caller.
            MainViewModel.Instance.CurrentPage = new PaymentPage();
            DialogResult = true;
            Close();
        }

        [LogAspect]
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }
    }
}
