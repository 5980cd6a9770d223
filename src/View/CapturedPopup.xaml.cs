using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace SelfUI.View
{
    /// <summary>
    /// Çekimlerden sonra fotoğraf, filtre, renk/tema ve çıkartma seçimi; baskı buradan başlar.
    /// </summary>
    public partial class CapturedPopup : BasePopup
    {
        public CapturedPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Builds the print, then runs the same printing steps as the biometric page. The popup
        /// stays open when the print could not be queued.
        /// </summary>
        [LogAspect]
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MainViewModel.Instance.GeneratePrint();
                if (result.Success && MainViewModel.Instance.PrintImage())
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(CapturedPopup)} print: {ex.Message}", false);
            }
        }

        [LogAspect]
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            DialogResult = false;
            Close();
        }
    }
}
