using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// A sticker a customer can place into a sticker slot of the print.
    /// </summary>
    public class StickerModel : ViewModelBase
    {
        public int Index { get; set; }

        public string Sticker { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        private int? _slotIndex;
        public int? SlotIndex
        {
            get => _slotIndex;
            set { _slotIndex = value; OnPropertyChanged(); }
        }
    }
}
