/*
 * Every way out returns false, so the caller cannot tell a timeout from a tap. StopTimer, shared
 * by all three exits, stops the timer, unhooks it and drops it.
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
    /// Biyometrik fotoğraf hazırlanamadığında gösterilir; birkaç saniye sonra ya da dokunulunca kapanır.
    /// </summary>
    public partial class BiometricErrorPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }

        public BiometricErrorPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Guarded so repeated Loaded events do not start a second timer.
            if (Timer == null)
            {
                Timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(5) };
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
            StopTimer();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null timer means the popup is already closing or has not loaded, so the tap is
            // ignored and there is no second close or click sound.
            if (Timer == null) return;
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
                // Clearing the field here is what makes the tap guard in the mouse handler work.
                Timer = null;
            }
        }
    }
}
