using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// The printer a device uses and the margin shift of its prints.
    /// </summary>
    public class PrinterModel
    {
        public PRINTER_TYPES Type { get; set; }

        public int MarginX { get; set; }

        public int MarginY { get; set; }
    }
}
