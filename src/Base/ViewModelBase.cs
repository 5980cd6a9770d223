using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelfUI.Base
{
    /// <summary>
    /// Base of the view models and of the models the screens bind to: raises PropertyChanged.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
