using System.Drawing;

namespace SelfUI.Models
{
    /// <summary>
    /// What a print layout drew, or why it failed.
    /// </summary>
    public class ImageProcessResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public Bitmap Image { get; set; }

        public Bitmap QR { get; set; }
    }
}
