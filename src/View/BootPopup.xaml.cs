/*
 * Lets the user pick a device from a list fetched through the API when the window loads, then
 * saves that device's table data locally as JSON and shuts the application down so it is started
 * again with the saved data. The window binds to the shared MainViewModel singleton. Load failures
 * are only logged, while a failed save re-enables the button and shows a message instead of
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SelfUI.ViewModel;
using SelfUI.Handlers;
using SelfUI.Utilities;

namespace SelfUI.View
{
    public partial class BootPopup : Window
    {
        public BootPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LogHandler.Log("Fetching device list from API...");

                // API'den listeyi al
                List<object> deviceList = await ApiHandler.GetDeviceListAsync();

                // A null result leaves the list unbound, and the log line after this block runs in
                // both cases.
                if (deviceList != null)
                {
                    DeviceList.ItemsSource = deviceList;
                    // Items are shown by their DeviceName property, and the click handler later
                    // reads Id from the same items, so each one must expose both.
                    DeviceList.DisplayMemberPath = "DeviceName";
                }

                LogHandler.Log("Device list loaded successfully via API.");
            }
            catch (Exception ex)
            {
                LogHandler.Log("BootPopup Window_Loaded ERROR: " + ex.Message);
            }
        }

        [LogAspect]
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedItem != null)
            {
                try
                {
                    Button btn = sender as Button;
                    // Disabling the button blocks a second save while the await is pending; the
                    // catch block turns it back on.
                    if (btn != null) btn.IsEnabled = false;

                    dynamic selectedItem = DeviceList.SelectedItem;
                    // The item is read dynamically, so a missing Id or a value that cannot be cast
                    // to int throws at runtime and lands in the catch below.
                    int id = (int)selectedItem.Id;

                    await LocalDBHandler.SaveTablesDataAsJsonAsync(id);

                    MessageBox.Show("Cihaz bilgileri kaydedildi, uygulamayı tekrar başlatın.");
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    LogHandler.Log($"An error occurred in BootPopup Button_Click: {ex.Message}");
                    Button btn = sender as Button;
                    if (btn != null) btn.IsEnabled = true;
                    MessageBox.Show("Kaydetme sırasında bir hata oluştu. Lütfen logları kontrol edin.");
                }
            }
            else
            {
                MessageBox.Show("Lütfen kaydetmeden önce listeden bir cihaz seçin.");
            }
        }
    }
}
