using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// A payment a menu accepts; name, colour and image are set by TemplateHandler.
    /// </summary>
    public class PaymentModel
    {
        public PAYMENT_TYPES Type { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public string ImagePath { get; set; }
    }
}
