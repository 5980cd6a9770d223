/*
 * Renders fixed print layouts onto a 1200 by 1800 px bitmap from a request's captured photos and
 * its selected palette, theme, layer and stickers. Each layout loads and filters its photos,
 * paints the background and theme, places the photos at hard-coded points, then adds logos, text
 * and a QR code built from the image id. SelfiLove, Filmark, CaribouStyle and SelfiDream skip
 * logos, text and QR for a preview; PassPhoto has no preview branch. Each method with a body turns
 * any exception into a response with Success false, disposing the partly drawn sheet; on success
 * the bitmap is returned undisposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelfUI.Models;
using SelfUI.ViewModel;

namespace SelfUI.Handlers;


public static partial class ImageHandler
{
    /// <summary>
    /// Two-column sheet: the same four photos run down each 600 px half, at x 300 and 900, the
    /// midpoints of the halves. Drawing order is palette colour, theme print, photos, the theme's
    /// Layer over the photos, then logos and text.
    /// </summary>
    [LogAspect]
    public static ImageProcessResponse SelfiLove(ImageProcessRequest request)
    {
        // Declared outside the try so the catch can dispose it if any later step throws.
        Bitmap output = null;
        try
        {
            // Four slots are requested because the cards below index positions 0 to 3.
            var captureds = BuildCapturedSlots(request.Captureds, 4);
            // FirstOrDefault means that if several items are selected the first wins, and if none
            // is selected the result is null, which the ?. and null checks below tolerate.
            var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
            var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);
            var selectedLayer = selectedTheme?.Layer;

            output = new Bitmap(1200, 1800);
            using var graphics = Graphics.FromImage(output);
            using var textBrush = GetBrush(selectedPallete?.Foreground);
            using var card1 = FilterImage(captureds[0].Path, request.FilterType);
            using var card2 = FilterImage(captureds[1].Path, request.FilterType);
            using var card3 = FilterImage(captureds[2].Path, request.FilterType);
            using var card4 = FilterImage(captureds[3].Path, request.FilterType);

            // Cleared before the theme is drawn, so transparent areas of the theme show the
            // palette colour; with no palette the new bitmap keeps its initial fully transparent
            // pixels.
            if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                graphics.Clear(ColorTranslator.FromHtml(selectedPallete.Background));

            if (!string.IsNullOrEmpty(selectedTheme?.Print))
            {
                using var themeBitmap = new Bitmap(selectedTheme.Print);
                graphics.DrawImage(themeBitmap, 0, 0, 1200, 1800);
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            (Bitmap Image, Point Position)[] photoSlots =
            [
                (card1, new Point(300, 229)),
                (card2, new Point(300, 662)),
                (card3, new Point(300, 1095)),
                (card4, new Point(300, 1528)),

                (card1, new Point(900, 229)),
                (card2, new Point(900, 662)),
                (card3, new Point(900, 1095)),
                (card4, new Point(900, 1528))
            ];

            // Rows sit 433 px apart (229, 662, 1095, 1528), and every photo gets the same 550 by
            // 408 box.
            foreach (var item in photoSlots)
                DrawCapturedImage(graphics, item.Image, item.Position, new Size(550, 408));

            // Drawn after the photos so the layer lies on top of them.
            if (!string.IsNullOrEmpty(selectedLayer))
            {
                using var layerBitmap = new Bitmap(selectedLayer);
                graphics.DrawImage(layerBitmap, 0, 0, 1200, 1800);
            }

            // A preview stops here, with no logos, text or QR.
            if (!request.IsPreview)
            {
                using var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo);

                DrawOverlay(graphics, logo, new Point(300, 1762));
                DrawOverlay(graphics, logo, new Point(900, 1762));

                // Each line appears twice, at x 588 and 1188 (600 apart, one per column), rotated
                // 270 degrees; the three lines sit at y 1460, 883 and 306, which are 577 px apart.
                DrawTextCentered(graphics, request.Text, Font14, textBrush, new PointF(588, 1460), 270);
                DrawTextCentered(graphics, request.Text, Font14, textBrush, new PointF(1188, 1460), 270);

                DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(588, 883), 270);
                DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(1188, 883), 270);

                DrawTextCentered(graphics, ApiHandler.DomainName, Font14, textBrush, new PointF(588, 306), 270);
                DrawTextCentered(graphics, ApiHandler.DomainName, Font14, textBrush, new PointF(1188, 306), 270);
            }

            // In a preview the response carries a null QR; otherwise the QR is 130 by 130.
            var qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
            return new ImageProcessResponse
            {
                Success = true,
                Image = output,
                QR = qrCode,
                Message = "Success",
            };
        }
        catch (Exception ex)
        {
            // Only the sheet needs disposing here, because the using declarations release the
            // graphics, brush and cards as the try block unwinds.
            output?.Dispose();
            return new ImageProcessResponse
            {
                Success = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns exactly what SelfiBoom returns for the same request.
    /// </summary>
    [LogAspect]
    public static ImageProcessResponse Vintage(ImageProcessRequest request)
        => SelfiBoom(request);

    /// <summary>
    /// Single-column sheet with three 520 px square photos at x 300 and y 300, 860 and 1420 (560 px
    /// apart). No palette is read, so the text is always black, and without a theme the sheet stays
    /// transparent.
    /// </summary>
    [LogAspect]
    public static ImageProcessResponse Filmark(ImageProcessRequest request)
    {
        Bitmap output = null;
        try
        {
            // Three slots, matching the three cards indexed below.
            var captureds = BuildCapturedSlots(request.Captureds, 3);
            var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);

            output = new Bitmap(1200, 1800);
            using var graphics = Graphics.FromImage(output);
            using var textBrush = new SolidBrush(Color.Black);
            using var card1 = FilterImage(captureds[0].Path, request.FilterType);
            using var card2 = FilterImage(captureds[1].Path, request.FilterType);
            using var card3 = FilterImage(captureds[2].Path, request.FilterType);

            if (!string.IsNullOrEmpty(selectedTheme?.Print))
            {
                using var themeBitmap = new Bitmap(selectedTheme.Print);
                graphics.DrawImage(themeBitmap, 0, 0, 1200, 1800);
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            (Bitmap Image, Point Position)[] photoSlots =
            [
                (card1, new Point(300, 300)),
                (card2, new Point(300, 860)),
                (card3, new Point(300, 1420))
            ];

            foreach (var item in photoSlots)
                DrawCapturedImage(graphics, item.Image, item.Position, new Size(520, 520));

            if (!request.IsPreview)
            {
                using var filmarkLogo = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                using var mibebexLogo = new Bitmap(MainViewModel.Instance.SubGroupLogo);

                // PrintPaperLogo goes at x 122 and SubGroupLogo at x 477, both on the y 1735 line.
                DrawOverlay(graphics, filmarkLogo, new Point(122, 1735));
                DrawOverlay(graphics, mibebexLogo, new Point(477, 1735));

                // All three lines share x 24 near the left edge and are rotated 270 degrees, at y
                // 1600, 1035 and 470.
                DrawTextCentered(graphics, request.Text, Font16, textBrush, new PointF(24, 1600), 270);
                DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, Font16, textBrush, new PointF(24, 1035), 270);
                DrawTextCentered(graphics, ApiHandler.DomainName, Font16, textBrush, new PointF(24, 470), 270);
            }

            // Stickers without a SlotIndex are dropped. OrderBy is stable, so two stickers with
            // the same index keep their list order and the later one is drawn on top.
            var stickers = request.SelectedMenu.Stickers.Where(f => f.IsSelected && f.SlotIndex != null)
                                                       .OrderBy(f => f.SlotIndex.Value).ToList();
            foreach (var item in stickers)
            {
                using var stickerBitmap = new Bitmap(item.Sticker);

                // Indexes 0 to 2 belong to the first to third photo; any other index loads the
                // bitmap but draws nothing.
                if (item.SlotIndex == 0) DrawOverlay(graphics, stickerBitmap, new Point(110, 450), new Size(190, 190));

                if (item.SlotIndex == 1) DrawOverlay(graphics, stickerBitmap, new Point(490, 1010), new Size(190, 190));

                if (item.SlotIndex == 2) DrawOverlay(graphics, stickerBitmap, new Point(110, 1560), new Size(190, 190));
            }

            var qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
            return new ImageProcessResponse
            {
                Success = true,
                Image = output,
                QR = qrCode,
                Message = "Success"
            };
        }
        catch (Exception ex)
        {
            // Same cleanup as in SelfiLove: the using declarations handle everything but the
            // sheet.
            output?.Dispose();
            return new ImageProcessResponse
            {
                Success = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Two photos, each shown in both 600 px halves (x 300 and 900) at y 300 and 1420. Logos, text
    /// and stickers are mirrored into the right half by adding 600 to x.
    /// </summary>
    [LogAspect]
    public static ImageProcessResponse CaribouStyle(ImageProcessRequest request)
    {
        Bitmap output = null;
        try
        {
            var captureds = BuildCapturedSlots(request.Captureds, 2);
            var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);

            output = new Bitmap(1200, 1800);
            using var graphics = Graphics.FromImage(output);
            using var textBrush = new SolidBrush(Color.Black);
            using var card1 = FilterImage(captureds[0].Path, request.FilterType);
            using var card2 = FilterImage(captureds[1].Path, request.FilterType);

            if (!string.IsNullOrEmpty(selectedTheme?.Print))
            {
                using var themeBitmap = new Bitmap(selectedTheme.Print);
                graphics.DrawImage(themeBitmap, 0, 0, 1200, 1800);
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            (Bitmap Image, Point Position)[] photoSlots =
            [
                (card1, new Point(300, 300)),
                (card2, new Point(300, 1420)),
                (card1, new Point(900, 300)),
                (card2, new Point(900, 1420))
            ];

            foreach (var item in photoSlots)
                DrawCapturedImage(graphics, item.Image, item.Position, new Size(520, 520));

            if (!request.IsPreview)
            {
                using var mibebexLogo = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                using var filmarkLogo = new Bitmap(MainViewModel.Instance.SubGroupLogo);

                // PrintPaperLogo goes at x 122 and 722 and SubGroupLogo at 477 and 1077, so each
                // half carries the same pair.
                DrawOverlay(graphics, mibebexLogo, new Point(122, 1735));
                DrawOverlay(graphics, filmarkLogo, new Point(477, 1735));
                DrawOverlay(graphics, mibebexLogo, new Point(722, 1735));
                DrawOverlay(graphics, filmarkLogo, new Point(1077, 1735));

                // Angle 0 keeps these lines horizontal, unlike the rotated text of the other
                // layouts; they sit at y 1569, 1000 and 431.
                DrawTextCentered(graphics, request.Text, Font16, textBrush, new PointF(578, 1569), 0);
                DrawTextCentered(graphics, request.Text, Font16, textBrush, new PointF(1178, 1569), 0);

                DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, Font16, textBrush, new PointF(578, 1000), 0);
                DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, Font16, textBrush, new PointF(1178, 1000), 0);

                DrawTextCentered(graphics, ApiHandler.DomainName, Font16, textBrush, new PointF(578, 431), 0);
                DrawTextCentered(graphics, ApiHandler.DomainName, Font16, textBrush, new PointF(1178, 431), 0);
            }

            var stickers = request.SelectedMenu.Stickers.Where(f => f.IsSelected && f.SlotIndex != null)
                                                       .OrderBy(f => f.SlotIndex.Value).ToList();
            foreach (var item in stickers)
            {
                using var stickerBitmap = new Bitmap(item.Sticker);

                // Only indexes 0 and 1 are handled, one per photo, and each sticker is stamped in
                // both halves.
                if (item.SlotIndex == 0)
                {
                    DrawOverlay(graphics, stickerBitmap, new Point(110, 450), new Size(190, 190));
                    DrawOverlay(graphics, stickerBitmap, new Point(710, 450), new Size(190, 190));
                }

                if (item.SlotIndex == 1)
                {
                    DrawOverlay(graphics, stickerBitmap, new Point(110, 1560), new Size(190, 190));
                    DrawOverlay(graphics, stickerBitmap, new Point(710, 1560), new Size(190, 190));
                }
            }

            var qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
            return new ImageProcessResponse
            {
                Success = true,
                Image = output,
                QR = qrCode,
                Message = "Success"
            };
        }
        catch (Exception ex)
        {
            output?.Dispose();
            return new ImageProcessResponse
            {
                Success = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Runs the whole render on a thread-pool thread through Task.Run and awaits it. Photos are
    /// placed only outside preview, so a preview shows just the palette background and the theme.
    /// </summary>
    [LogAspect]
    public static async Task<ImageProcessResponse> SelfiDream(ImageProcessRequest request)
    {
        return await Task.Run(() =>
        {
            Bitmap output = null;
            try
            {
                // Never fewer than 4: three captures give 4 slots, six give 6.
                var slots = Math.Max(request.Captureds.Count, 4);
                var captureds = BuildCapturedSlots(request.Captureds, slots);
                var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);

                output = new Bitmap(1200, 1800);
                using var graphics = Graphics.FromImage(output);
                using var textBrush = GetBrush(selectedPallete?.Foreground);

                if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                    graphics.Clear(ColorTranslator.FromHtml(selectedPallete.Background));

                if (!string.IsNullOrEmpty(selectedTheme?.Print))
                {
                    using var themeBitmap = new Bitmap(selectedTheme.Print);
                    graphics.DrawImage(themeBitmap, 0, 0, 1200, 1800);
                }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                if (!request.IsPreview)
                {
                    var barBrush = Brushes.White;
                    // The three strip counts work out as follows: 4 slots give 2, 2 and 0, and 6
                    // slots give 2, 2 and 2. The first two counts are capped at 2, and the third
                    // takes whatever exceeds four.
                    DrawCenteredStrip(graphics, barBrush, 1800, 105, Math.Min(2, slots));
                    DrawCenteredStrip(graphics, barBrush, 1800, 880, Math.Min(2, Math.Max(0, slots - 2)));
                    DrawCenteredStrip(graphics, barBrush, 1800, 1460, Math.Max(0, slots - 4));

                    using var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(graphics, logo, new Point(1017, 200), new Size(140, 35));
                    DrawOverlay(graphics, logo, new Point(1017, 745), new Size(140, 35));
                    DrawOverlay(graphics, logo, new Point(1017, 1325), new Size(140, 35));

                    // The four tall slots pair up, with 50 and 290 in the left half and 610 and
                    // 850 in the right, all at y 255.
                    var slotPositions = new[] { new Point(50, 255), new Point(290, 255), new Point(610, 255), new Point(850, 255) };
                    // Since slots is at least 4 and both other bounds are 4, this loop always
                    // covers all four positions.
                    for (var index = 0; index < Math.Min(slots, Math.Min(4, slotPositions.Length)); index++)
                        DrawCapturedImage(graphics, captureds[index].Path, slotPositions[index],
                            new Size(280, 950), drawPlaceholder: false);

                    // Stickers are matched to slots by list position, not by SlotIndex; at most
                    // four are drawn and any extras are ignored.
                    var stickers = request.SelectedMenu.Stickers.Where(f => f.IsSelected).ToList();
                    for (var index = 0; index < Math.Min(stickers.Count, slotPositions.Length); index++)
                    {
                        using var stickerBitmap = new Bitmap(stickers[index].Sticker);
                        // Each sticker starts 30 px left and 25 px above its slot and is 320 px
                        // wide against a 280 px slot, so it overhangs the photo's corner. DrawOverlay
                        // takes the centre, hence the + 160.
                        DrawOverlay(graphics, stickerBitmap, new Point(slotPositions[index].X - 30 + 160, slotPositions[index].Y - 25 + 160),
                            new Size(320, 320));
                    }
                }

                var qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = output,
                    QR = qrCode,
                    Message = "Success",
                };
            }
            catch (Exception ex)
            {
                output?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        });
    }

    /// <summary>
    /// Single-photo sheet. The photo fills the top 1200 by 1210 px, four text lines follow, and the
    /// SubGroupLogo strip fills the bottom 280 px (1520 + 280 = 1800). There is no preview branch,
    /// so the 300 by 300 QR is always generated.
    /// </summary>
    [LogAspect]
    public static async Task<ImageProcessResponse> PassPhoto(
        ImageProcessRequest request,
        string decupeCode,
        string countryCode,
        string deviceName)
    {
        return await Task.Run(() =>
        {
            Bitmap workspace = null;
            try
            {
                workspace = new Bitmap(1200, 1800);
                using var graphics = Graphics.FromImage(workspace);
                // The transparent clear leaves every pixel that nothing covers see-through in the
                // output.
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // If the list is empty or the first path is missing on disk, the camera's last
                // shot is used instead. File.Exists returns false for a null path, so a missing
                // capture also leads here.
                using var photo = FilterImage(!File.Exists(request.Captureds.FirstOrDefault()?.Path)
                    ? MainViewModel.Instance.CameraLastImagePath
                    : request.Captureds[0].Path, request.FilterType);

                // (600, 605) is exactly half of the 1200 by 1210 size.
                DrawCapturedImage(graphics, photo, new Point(600, 605), new Size(1200, 1210), 0, true);
                DrawStrip(graphics, MainViewModel.Instance.SubGroupLogo, new Size(1200, 280), new Point(0, 1520));

                using var brush = new SolidBrush(Color.Black);
                // The four lines at y 1210, 1270, 1330 and 1385 stack below the photo box and
                // above the strip at 1520, each measured across the full 1200 px width.
                DrawCenteredText(graphics, request.Text, Font14, brush, 1200, 1210, 35);
                DrawCenteredText(graphics, decupeCode, Font14, brush, 1200, 1270, 35);
                DrawCenteredText(graphics, countryCode, Font14, brush, 1200, 1330, 35);
                DrawCenteredText(graphics, deviceName, Font14, brush, 1200, 1385, 35);

                graphics.TranslateTransform(150, 1630);
                graphics.RotateTransform(-20.9f);

                var qrCode = GenerateQRCode(request.ImageId, 300, 300);
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = workspace,
                    QR = qrCode,
                    Message = "Success",
                };
            }
            catch (Exception ex)
            {
                // The using declarations release the photo, brush and graphics, so only the sheet
                // needs disposing here.
                workspace?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        });
    }
}
