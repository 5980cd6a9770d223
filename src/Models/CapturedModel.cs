/*
 * Describes one session shot for binding to views: IsSelected, IsPreview and SlotIndex each call
 * OnPropertyChanged when set, while Path is a plain property that notifies nothing when changed.
 */
using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// A shot taken in the session and its place in the print.
    /// </summary>
    public class CapturedModel : ViewModelBase
    {
        public string Path { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        private bool _isPreview;
        public bool IsPreview
        {
            get => _isPreview;
            set { _isPreview = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Null means the shot has no place in the print.
        /// </summary>
        private int? _slotIndex;
        public int? SlotIndex
        {
            get => _slotIndex;
            set { _slotIndex = value; OnPropertyChanged(); }
        }
    }
}
