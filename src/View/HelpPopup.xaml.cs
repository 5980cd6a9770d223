/*
 * Message popup with a visible countdown. The constructor stores the text and the start value,
 * Loaded shows the value and starts a one-second timer, and each tick lowers and redisplays it
 * until it reaches zero. No DialogResult is set, so it closes the same way whether shown modally
 * or not.
 */
using SelfUI.Base;
using SelfUI.Handlers;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Shows the given message and closes itself when its countdown reaches zero.
    /// </summary>
    public partial class HelpPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds;

        public HelpPopup(string message, int timeoutSeconds)
        {
            InitializeComponent();
            MessageText.Text = message;
            _remainingSeconds = timeoutSeconds;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CountdownText.Text = _remainingSeconds.ToString();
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
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            CountdownText.Text = _remainingSeconds.ToString();
            // Example: a timeout of 3 shows 3, then 2, 1 and 0, and closes on the third tick; a
            // timeout of 0 or less closes on the first tick, one second after load.
            if (_remainingSeconds <= 0)
            {
                if (Timer != null) Timer.Stop();
                Close();
            }
        }
    }
}
