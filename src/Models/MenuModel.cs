using System.Collections.Generic;
using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// A photo menu a customer can buy, with its payments and, for PASSPHOTO, its countries and documents.
    /// </summary>
    public class MenuModel
    {
        public MENU_TYPES Type { get; set; }

        public string Name { get; set; }

        public double TotalPrice { get; set; }

        public int Count { get; set; }

        public string ImagePath { get; set; }

        public string ProductPath { get; set; }

        public List<PaymentModel> Payments { get; set; } = new List<PaymentModel>();

        public List<CountryModel> Countries { get; set; } = new List<CountryModel>();

        public List<DocumentModel> Documents { get; set; } = new List<DocumentModel>();

        public List<PalleteModel> Pallets { get; set; } = new List<PalleteModel>();

        public List<ThemeModel> Themes { get; set; } = new List<ThemeModel>();

        public List<StickerModel> Stickers { get; set; } = new List<StickerModel>();
    }
}
