using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// A print theme: the preview shown on screen, the print drawn behind the photos and the layer on top.
    /// </summary>
    public class ThemeModel : ViewModelBase
    {
        public int Index { get; set; }

        public string Preview { get; set; }

        public string Print { get; set; }

        public string Layer { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }
    }
}
