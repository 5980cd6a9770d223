using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// A colour palette of a print (background and text colour).
    /// </summary>
    public class PalleteModel : ViewModelBase
    {
        public int Index { get; set; }

        public string Background { get; set; }

        public string Foreground { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }
    }
}
