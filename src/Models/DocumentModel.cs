

namespace SelfUI.Models
{
    /// <summary>
    /// A document type of the PASSPHOTO menu.
    /// </summary>
    public class DocumentModel
    {
        public string Document { get; set; }

        public string ImagePath { get; set; }
    }
}
