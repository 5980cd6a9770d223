// Stands in for the result type the maker's device library (Manager.*) returns from its calls.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Manager
{
    public class OperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        internal static OperationResult Ok(string message = "") => new OperationResult { Success = true, Message = message };
        internal static OperationResult Fail(string message) => new OperationResult { Success = false, Message = message };
    }

    // Blank pictures the camera stand-ins deliver.
    internal static class Blank
    {
        public static Bitmap Bitmap(int width, int height, int gray = 128)
        {
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(Color.FromArgb(gray, gray, gray));
            return bmp;
        }

        public static byte[] Jpeg(int width, int height)
        {
            using (var bmp = Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
