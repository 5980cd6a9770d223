using SelfUI.Handlers;
using SelfUI.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;

namespace SelfUI.View
{
    /// <summary>
    /// The kiosk's one main window: shows MainViewModel.CurrentPage in a frame that keeps no
    /// journal, so a page that is left is unloaded and released.
    /// </summary>
    public partial class MainPage : Window
    {
        public MainPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            // InitializePopup was the main window; WPF drops it from MainWindow when it closes.
            Application.Current.MainWindow = this;
            MainViewModel.Instance.PropertyChanged += ViewModel_PropertyChanged;
            ShowCurrentPage();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentPage))
                Dispatcher.Invoke(ShowCurrentPage);
        }

        private void ShowCurrentPage()
        {
            var page = MainViewModel.Instance.CurrentPage;
            if (page != null && MainFrame.Content != page)
                MainFrame.Navigate(page);
        }

        [LogAspect]
        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            try
            {
                while (MainFrame.CanGoBack)
                    MainFrame.RemoveBackEntry();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(MainFrame_Navigated)}: {ex.Message}", false);
            }
        }
    }
}
