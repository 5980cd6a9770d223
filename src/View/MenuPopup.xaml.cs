/*
 * Shows a modal menu chooser that closes itself with a false result after a 60-second countdown
 * shown in CountdownText. Picking a menu card stops the countdown and stores the menu and its
 * required photo count on the shared MainViewModel. It then either sets the next page and closes
 * with true, or opens a confirmation popup. If that confirmation does not return true, the
 * countdown starts again from 60 and the chooser stays open.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace SelfUI.View
{
    public partial class MenuPopup : BasePopup
    {
        /// <summary>
        /// Null whenever no countdown is running, which is what lets StartTimer and StopTimer
        /// ignore repeated calls.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left before the chooser closes itself.
        /// </summary>
        private int _remainingSeconds = 60;

        public MenuPopup()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Swallowing boundary feedback stops WPF from shifting the window when a touch pan
            // hits a scroll limit.
            e.Handled = true;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartTimer();
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void StartTimer()
        {
            if (Timer == null)
            {
                // The count is reset only when a new timer is created, so each restart begins at
                // 60.
                _remainingSeconds = 60;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }

        private void StopTimer()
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
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // After 60 one-second ticks the count reaches 0, and the popup closes with a false
            // result that the caller's ShowDialog receives.
            if (_remainingSeconds <= 0)
            {
                StopTimer();
                DialogResult = false;
                Close();
            }
        }

        [LogAspect]
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopTimer();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void MenuCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Only image cards whose data context is a MenuModel react.
            if (sender is Image img && img.DataContext is MenuModel selectedMenu)
            {
                Player.Play(SOUND_TYPES.CLICK);
                var vm = MainViewModel.Instance;
                // The menu is looked up by type in Device.Menus, so Menu holds the device's own
                // instance rather than the card's item.
                vm.Menu = vm.Device.Menus.FirstOrDefault(f => f.Type == selectedMenu.Type);

                var thresholds = MainViewModel.Instance.GetThresholds();
                // Types absent from the thresholds map fall back to 9.
                MainViewModel.Instance.RequiredPhotoCount = thresholds.TryGetValue(vm.Menu.Type, out int photoCount) ? photoCount : 9;
                // Stopped before any branch, so the countdown cannot close the popup while the
                // next page or the confirmation is being set up.
                StopTimer();
                if (((vm.Device.Group == GROUP_TYPES.ADMIN && (vm.Device.DeviceName == "Dorrino - Fuar" || vm.Device.DeviceName == "Dalrotia - Fuar")) ||
     (vm.Device.Group == GROUP_TYPES.RALVEFEN && vm.Device.DeviceName == "Ralvefen"))
     && vm.Menu.Type != MENU_TYPES.PASSPHOTO)
                {
                    Task.Run(() =>
                    {
                        LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                        if (vm.Destination != null)
                            LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                    });
                    vm.CurrentPage = new CameraPage();
                    vm.IsFlowCompleted = true;
                    DialogResult = true;
                    Close();
                }
                else
                {

                    if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                    {
                        vm.CurrentPage = new BiometricPage();
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        // Blocks until the confirmation closes. Only an explicit true result
                        // closes this chooser.
                        bool? result = new AcceptMenuPopup().ShowDialog();
                        if (result == true)
                        {
                            DialogResult = true;
                            Close();
                        }
                        else
                        {
                            // StopTimer above set Timer to null, so this builds a new timer and
                            // the countdown restarts at 60.
                            StartTimer();
                        }
                    }
                }
            }
        }
    }
}
