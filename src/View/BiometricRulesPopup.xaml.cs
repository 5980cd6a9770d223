/*
 * Modal notice bound to MainViewModel with no timeout. Its only exit here is the OK button, which
 * plays a click and returns true.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System.Windows;

namespace SelfUI.View
{
    /// <summary>
    /// Fotoğraf kuralları: BiometricCameraPage açılmadan önce gösterilir, Tamam ile kapanır.
    /// </summary>
    public partial class BiometricRulesPopup : BasePopup
    {
        public BiometricRulesPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            DialogResult = true;
            Close();
        }
    }
}
