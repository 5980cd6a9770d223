/*
 * Payment page whose code-behind only binds it to the shared main view model.
 */
using System.Windows.Controls;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class PaymentPage : Page
    {
        public PaymentPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }
    }
}
