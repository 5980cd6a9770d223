/*
 * Shows a modal country choice that closes itself after 15 seconds with DialogResult false. Loaded
 * creates and starts a single DispatcherTimer, and Unloaded stops it and detaches its handler. A
 * tap on a button tagged with a CountryModel stores that model as
 * MainViewModel.Instance.Destination, resets RemainTime to 60 and closes with true.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Models;

namespace SelfUI.View
{
    public partial class BiometricDestinationPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }

        public BiometricDestinationPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard keeps a repeated Loaded event from starting a second timer.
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

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps the tick from firing again while the window closes.
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is not a CountryModel are ignored and leave the popup open.
            if (sender is Button button && button.Tag is CountryModel data)
            {
                Player.Play(SOUND_TYPES.CLICK);
                MainViewModel.Instance.Destination = data;
                MainViewModel.Instance.RemainTime = 60;
                if (Timer != null) Timer.Stop();
                DialogResult = true;
                Close();
            }
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marked handled so touch panning past the edge does not shift the window.
            e.Handled = true;
        }
    }
}
