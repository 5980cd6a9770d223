/*
 * Modal popup whose two buttons each play a click sound, store a camera index of 0 or 1 on the
 * shared MainViewModel and close with DialogResult true, which CameraPage waits for via ShowDialog
 * before it opens its session.
 */
using SelfUI.Base;
using SelfUI.Utilities;
using System.Windows;
using System.Windows.Controls;
using SelfUI.Enums;

namespace SelfUI.View
{
    public partial class CameraSelectionPopup : BasePopup
    {
        public CameraSelectionPopup()
        {
            InitializeComponent();
        }

        // Klasik Kamera Seçildi
        private void BtnClassic_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            SelfUI.ViewModel.MainViewModel.Instance.SelectedCameraIndex = 0;

            DialogResult = true;
            Close();
        }

        // LookUp Kamera Seçildi
        private void BtnLookUp_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            SelfUI.ViewModel.MainViewModel.Instance.SelectedCameraIndex = 1;

            DialogResult = true;
            Close();
        }
    }
}
