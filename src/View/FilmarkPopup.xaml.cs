/*
 * A menu-selection dialog that shares the MainViewModel singleton as its data. Loading starts a
 * 60-second timer, and a tick closes the dialog with DialogResult false. Clicking a menu image
 * stores the matching device menu and its required photo count on the view model, then closes with
 * true. Cancel closes with false. Every close path and Unloaded stop the timer first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using Cursors = System.Windows.Input.Cursors;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for FilmarkPopup.xaml
    /// </summary>
    public partial class FilmarkPopup: BasePopup
    {
        /// <summary>
        /// Null whenever no timer is running; StartTimer and StopTimer test for null, so repeated
        /// calls never create a second timer or detach the handler twice.
        /// </summary>
        DispatcherTimer Timer { get; set; }

        public FilmarkPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops WPF from nudging the window when a touch pan
            // reaches its boundary.
            e.Handled = true;
        }

        [LogAspect]
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartTimer();
        }
        
        [LogAspect]
        void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }
        
        void StartTimer()
        {
            if (Timer == null)
            {
                // A DispatcherTimer ticks on the UI thread, so Timer_Tick can set DialogResult and
                // call Close directly.
                Timer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(60)};
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }

        void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        void Timer_Tick(object sender, EventArgs e)
        {
            StopTimer();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(SOUND_TYPES.CLICK);
            StopTimer();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        void MenuCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.Image item && item.DataContext is Models.MenuModel selectedMenu)
            {
                Utilities.Player.Play(SOUND_TYPES.CLICK);
                var vm = MainViewModel.Instance;
                // Stores the device's own menu entry whose Type matches the clicked card, not the
                // clicked item itself.
                vm.Menu = vm.Device.Menus.FirstOrDefault(f => f.Type == selectedMenu.Type);

                var thresholds = MainViewModel.Instance.GetThresholds();
                // Uses 9 when the thresholds have no entry for this menu type.
                MainViewModel.Instance.RequiredPhotoCount = thresholds.TryGetValue(vm.Menu.Type, out var photoCount) ? photoCount : 9;

                StopTimer();
                DialogResult = true;
                Close();
            }
        }
    }
}
