

namespace SelfUI.Models
{
    /// <summary>
    /// A language the device offers.
    /// </summary>
    public class LanguageModel
    {
        public string LanguageCode { get; set; }

        public string ImagePath { get; set; }
    }
}
