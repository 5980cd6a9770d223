using System;
using System.Windows;
using System.Windows.Media;
using SelfUI.ViewModel;

namespace SelfUI.Base
{
    /// <summary>
    /// The kiosk dialog all popups derive from: full screen, no chrome, topmost, owned by the main
    /// window once it is shown. Opening and closing are reported to MainViewModel, which keeps the
    /// blur, the idle timer and the focus guard in step with the open popups.
    /// </summary>
    public class BasePopup : Window
    {
        private bool _opened;

        public BasePopup()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
            ShowInTaskbar = false;
            // Half see-through, so the blurred page behind stays in view.
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));

            // WPF makes the first window created the main window, and only a window that has been
            // shown can be an owner.
            var main = Application.Current?.MainWindow;
            if (main != null && main != this && main.IsVisible)
                Owner = main;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _opened = true;
            MainViewModel.Instance.PopupOpened();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only a popup that was shown counts, so each PopupClosed pairs with a PopupOpened.
            if (_opened)
            {
                _opened = false;
                MainViewModel.Instance.PopupClosed();
            }
        }
    }
}
