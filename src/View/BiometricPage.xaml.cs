using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace SelfUI.View
{
    /// <summary>
    /// The PASSPHOTO step before payment: source, destination and document are chosen here, and
    /// continue (shown once all three are set) goes to the payment page.
    /// </summary>
    public partial class BiometricPage : Page
    {
        public BiometricPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            MainViewModel.Instance.CurrentPage = new PaymentPage();
        }
    }
}
