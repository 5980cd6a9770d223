/*
 * Counts down from 15 seconds in CountdownText with a timer started on load that ticks once a
 * second; at zero it stops the timer and closes the popup with DialogResult true. Unloading the
 * window stops the timer too, and the DataContext is the shared MainViewModel.
 */
using SelfUI.Base;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// "Basılıyor" bilgisi; geri sayım bitince kendiliğinden kapanır.
    /// </summary>
    public partial class PrinterPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds = 15;

        public PrinterPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CountdownText.Text = _remainingSeconds.ToString();
            // This null check keeps a second Loaded event from starting another timer.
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

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            CountdownText.Text = _remainingSeconds.ToString();
            if (_remainingSeconds > 0) return;

            StopTimer();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Clearing Timer makes a second call do nothing, such as Unloaded after the Tick that
        /// closed the window.
        /// </summary>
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
