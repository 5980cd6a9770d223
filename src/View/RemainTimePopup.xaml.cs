/*
 * Counts down from 10 seconds in CountdownText with a one-second DispatcherTimer started on load,
 * and closes with DialogResult false at zero. A left click anywhere on the window plays a click
 * sound, sets the shared MainViewModel's RemainTime to 60 and closes it with DialogResult true.
 * Both ways out stop the timer first, so it cannot tick again on a closed window, and Unloaded
 * also detaches and drops it.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Asks an idle customer whether they are still there. A tap gives them another 60 seconds;
    /// at zero it closes with RemainTime still at zero, and App's NavigationTimer returns to the
    /// menu.
    /// </summary>
    public partial class RemainTimePopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds = 10;

        public RemainTimePopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CountdownText.Text = _remainingSeconds.ToString();
            // This null check keeps a repeated Loaded event from adding a second timer.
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
            if (_remainingSeconds <= 0)
            {
                // Stop leaves Tick attached; Window_Unloaded detaches it and drops the timer once
                // the closed window unloads.
                if (Timer != null) Timer.Stop();
                DialogResult = false;
                Close();
            }
        }

        [LogAspect]
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            MainViewModel.Instance.RemainTime = 60;
            DialogResult = true;
            Close();
        }
    }
}
