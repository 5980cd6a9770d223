

namespace SelfUI.Models
{
    /// <summary>
    /// A country of the PASSPHOTO menu, with the crop (decupe) code of its photo rules.
    /// </summary>
    public class CountryModel
    {
        public string Country { get; set; }

        public string CountryCode { get; set; }

        public string DecupeCode { get; set; }

        public string ImagePath { get; set; }
    }
}
