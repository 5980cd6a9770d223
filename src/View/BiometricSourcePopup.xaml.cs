/*
 * Lets the user choose MainViewModel.Source from buttons whose Tag holds a CountryModel. A choice
 * closes the dialog with true, and a 15-second timer created on load otherwise closes it with
 * false. The timer is stopped on every exit and unhooked on unload.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class BiometricSourcePopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }

        public BiometricSourcePopup()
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
                Timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(15) };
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

        /// <summary>
        /// After 15 seconds without a choice the dialog closes with a false result and the source
        /// stays as it was.
        /// </summary>
        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons without a CountryModel Tag fall through and leave the dialog
            // open.
            if (sender is Button button && button.Tag is CountryModel data)
            {
                Player.Play(SOUND_TYPES.CLICK);
                // Both values are set on the shared view model before closing, so the caller
                // already sees them when ShowDialog returns true.
                MainViewModel.Instance.Source = data;
                MainViewModel.Instance.RemainTime = 60;
                if (Timer != null) Timer.Stop();
                DialogResult = true;
                Close();
            }
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback as handled stops WPF from shifting the whole window when a
            // touch pan reaches the end of a scrollable list.
            e.Handled = true;
        }
    }
}
