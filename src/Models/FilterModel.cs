/*
 * One selectable filter option with its type, display name and preview image.
 */
using SelfUI.Enums;
using SelfUI.Base;
using System.Windows.Media.Imaging;

namespace SelfUI.Models
{
    /// <summary>
    /// A colour filter offered for the shots.
    /// </summary>
    public class FilterModel : ViewModelBase
    {
        public FILTER_TYPES Type { get; set; }

        public string Name { get; set; }

        public BitmapImage Image { get; set; }

        private bool _isSelected;
        /// <summary>
        /// Only this property raises change notifications, so a view bound to it updates as the
        /// selection moves between filters.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }
    }
}
