

namespace SelfUI.Models
{
    /// <summary>
    /// A discount or free-use barcode read for a session.
    /// </summary>
    public class BarcodeModel
    {
        public int Id { get; set; }

        public string Barcode { get; set; }

        public int IsActive { get; set; }
    }
}
