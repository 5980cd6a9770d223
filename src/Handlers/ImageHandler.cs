/*
 * Builds a 1200x1800 print sheet from a request's captured photos, with one public method per
 * layout, each tagged [LogAspect] and returning an ImageProcessResponse. Selfi4Cut, SelfiCard and
 * SelfiRetro draw their sheets directly, and the other seven layouts pass photo positions, box
 * size, sticker offset and a footer delegate to DrawLayout. Every path draws in the same order:
 * palette background, theme print, filtered photos, the theme layer where used, then logo and
 * texts on a final print only, then stickers, and finally a QR code outside the drawing block.
 * Logo, device name and web address come from the shared MainViewModel.Instance and
 * ApiHandler.DomainName. On success the caller receives and owns the bitmaps; on any exception the
 * canvas is disposed and only a message returns.
 */
using Microsoft.Win32;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        #region Selfi4Cut
        /// <summary>
        /// Four photos in two columns, the right column set 95 px lower than the left, with the
        /// date, device and web texts rotated along the right edge.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse Selfi4Cut(ImageProcessRequest request)
        {
            // Declared outside the try so the catch block can reach and dispose a canvas that was
            // created before the failure; it stays null if the failure comes first.
            Bitmap result = null;
            try
            {
                // Requests four slots, and the code below reads indexes 0 to 3 of what comes back.
                var capturedImages = BuildCapturedSlots(request.Captureds, 4);
                // The first palette marked selected wins; when none is selected this is null, and
                // the background clear below is skipped.
                var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
                // A null theme simply means no print image is drawn.
                var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);

                // 1200x1800 px is the fixed sheet size shared by every layout here, and the print
                // and layer images are stretched to exactly this size.
                result = new Bitmap(1200, 1800);
                // The Graphics, the brush and all four filtered photos live inside these nested
                // using blocks, so all of them are disposed before the QR code is made and before
                // result is handed back.
                using (Graphics g = Graphics.FromImage(result))
                using (var textBrush = GetBrush(selectedPallete?.Foreground))
                using (var photoStrip1 = FilterImage(capturedImages[0].Path, request.FilterType))
                using (var photoStrip2 = FilterImage(capturedImages[1].Path, request.FilterType))
                using (var photoStrip3 = FilterImage(capturedImages[2].Path, request.FilterType))
                using (var photoStrip4 = FilterImage(capturedImages[3].Path, request.FilterType))
                {
                    // Background
                    if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                        g.Clear(ColorTranslator.FromHtml(selectedPallete.Background));

                    // Print image
                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        // The print is loaded from its path for this single draw, stretched over
                        // the whole sheet, and disposed right away. It sits under the photos
                        // because it is drawn before them.
                        using (var printImage = new Bitmap(selectedTheme.Print))
                            g.DrawImage(printImage, 0, 0, 1200, 1800);
                    }

                    // Captured images
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Left column x=309, right column x=892. The rows are 835 px apart (435 to
                    // 1270, and 530 to 1365), and the right column is shifted down 95 px.
                    var photoSlots = new[]
                    {
                        (photoStrip1, new Point(309,435)),
                        (photoStrip2, new Point(309,1270)),
                        (photoStrip3, new Point(892,530)),
                        (photoStrip4, new Point(892,1365))
                    };

                    // Every photo gets the same 548x800 box and the same value 50, which
                    // DrawLayout passes under the name radius.
                    foreach (var (photo, position) in photoSlots)
                        DrawCapturedImage(g, photo, position, new Size(548, 800), 50);
                    
                    // A preview leaves out the logo, the three texts and the QR code, and shows
                    // only the design and the photos.
                    if (!request.IsPreview)
                    {
                        // The logo is loaded from the path in MainViewModel.Instance on each call
                        // and disposed once it has been drawn.
                        using (var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                            DrawOverlay(g, logo, new Point(309, 1730), transparent: false);

                        // 600 + 585 = 1185, 15 px in from the right edge. The three texts share
                        // that x, sit at the three y values 1460, 883 and 306, and are rotated 270
                        // degrees to run along the edge.
                        DrawTextCentered(g, request.Text, Font14, textBrush, new PointF(600 + 585, 1460), 270);
                        DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(1200 - 15, 883), 270);
                        DrawTextCentered(g, ApiHandler.DomainName, Font14, textBrush, new PointF(1200 - 15, 306), 270);
                    }

                    // Stickers
                    var stickers = request.SelectedMenu.Stickers
                        .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                        .OrderBy(f => f.SlotIndex.Value)
                        .ToList();

                    // Sorting by slot means a higher slot is drawn over a lower one where they
                    // overlap. Two stickers in the same slot are both drawn, and the later one
                    // ends on top. Slots other than 0 to 3 still load their file here but are not
                    // drawn.
                    foreach (var item in stickers)
                    {
                        // Each sticker's image file is opened inside the loop and disposed after
                        // its slot has been drawn.
                        using (var stickerImg = new Bitmap(item.Sticker))
                        {
                            // Left-column stickers sit at x=480, 171 px right of the photo
                            // position at x=309. The row y values 720 and 1570 are 850 px apart.
                            if (item.SlotIndex == 0) DrawOverlay(g, stickerImg, new Point(480, 720), new Size(150, 150), transparent: false);
                            if (item.SlotIndex == 1) DrawOverlay(g, stickerImg, new Point(480, 1570), new Size(150, 150), transparent: false);
                            // The right-column stickers get the same +95 offset as the right
                            // photos, so each sticker stays at the same relative place in its
                            // photo.
                            if (item.SlotIndex == 2) DrawOverlay(g, stickerImg, new Point(1080, 720 + 95), new Size(150, 150), transparent: false);
                            if (item.SlotIndex == 3) DrawOverlay(g, stickerImg, new Point(1080, 1570 + 95), new Size(150, 150), transparent: false);
                        }
                    }
                }

                // QR Code
                Bitmap qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);

                // Ownership of Image and QR passes to the caller here; QR is null for a preview.
                return new ImageProcessResponse { Success = true, Image = result, QR = qrCode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, a bad colour string or too few captures,
                // becomes Success = false with the exception text. No exception reaches the
                // caller. The canvas created so far is disposed, not returned.
                result?.Dispose();
                // The exception text is kept in Message, and Image and QR are left unset.
                return new ImageProcessResponse { Success = false, Message = "Error: " + ex.Message };
            }
        }
        #endregion
        #region SelfiCard
        /// <summary>
        /// Two photos, one above the other, each with its own logo and its own copy of the three
        /// texts. A dashed line at y=900 splits the sheet into two 900 px halves.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiCard(ImageProcessRequest request)
        {
            // Held outside the try so the catch can dispose it.
            Bitmap result = null;
            try
            {
                // Requests two slots, read below as top (index 0) and bottom (index 1).
                var capturedImages = BuildCapturedSlots(request.Captureds, 2);
                var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);

                // The same fixed 1200x1800 sheet as the other layouts.
                result = new Bitmap(1200, 1800);
                // The brush and both filtered photos are disposed when this block ends, before the
                // QR step.
                using (Graphics g = Graphics.FromImage(result))
                using (var textBrush = GetBrush(selectedPallete?.Foreground))
                using (var top = FilterImage(capturedImages[0].Path, request.FilterType))
                using (var bottom = FilterImage(capturedImages[1].Path, request.FilterType))
                {
                    // Background
                    if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                        g.Clear(ColorTranslator.FromHtml(selectedPallete.Background));

                    // The theme print fills the whole sheet under the photos, as in Selfi4Cut.
                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        using (var printImage = new Bitmap(selectedTheme.Print))
                            g.DrawImage(printImage, 0, 0, 1200, 1800);
                    }

                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Unlike the strip layouts, both photos are drawn with centered: true in an
                    // 800x1050 box. The y values 450 and 1350 are the middles of the two 900 px
                    // halves.
                    DrawCapturedImage(g, top, new Point(625, 450), new Size(800, 1050), 50, centered: true);
                    DrawCapturedImage(g, bottom, new Point(625, 1350), new Size(800, 1050), 50, centered: true);

                    // On a preview the logos and texts are left out; the dashed line and the
                    // stickers are still drawn.
                    if (!request.IsPreview)
                    {
                        // One loaded logo is drawn twice, once per half, at x=65 and at the same y
                        // as the two photos.
                        using (var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                        {
                            // This layout passes transparent: true for its logos and stickers,
                            // while the strip layouts pass false.
                            DrawOverlay(g, logo, new Point(65, 450), transparent: true);
                            DrawOverlay(g, logo, new Point(65, 1350), transparent: true);
                        }

                        // Each text appears once per half, unrotated. Every pair shares an x and
                        // uses y 875 for the top half and 1776 for the bottom, just above each
                        // half's lower edge (900 and 1800).
                        DrawTextCentered(g, request.Text, Font14, textBrush, new PointF(580 - 375, 875), 0);
                        DrawTextCentered(g, request.Text, Font14, textBrush, new PointF(580 - 375, 1776), 0);
                        // The device name is centred at x=625, the same x as the photos.
                        DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(1200 - 575, 875), 0);
                        DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(1200 - 575, 1776), 0);
                        // 1200 - 155 = 1045 puts the web address in the right part of each half's
                        // text row.
                        DrawTextCentered(g, ApiHandler.DomainName, Font14, textBrush, new PointF(1200 - 155, 875), 0);
                        DrawTextCentered(g, ApiHandler.DomainName, Font14, textBrush, new PointF(1200 - 155, 1776), 0);
                    }

                    // Garis putus tengah
                    using (var pen = new Pen(Color.Black, 3f) { DashStyle = DashStyle.Dash })
                        g.DrawLine(pen, 0, 900, 1200, 900);

                    // Stickers
                    var stickers = request.SelectedMenu.Stickers
                        .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                        .OrderBy(f => f.SlotIndex.Value)
                        .ToList();

                    // Only slots 0 and 1 have a place on this sheet; stickers in other slots are
                    // loaded and then skipped.
                    foreach (var item in stickers)
                    {
                        using (var stickerImg = new Bitmap(item.Sticker))
                        {
                            // Both stickers sit at x=255, one per half, 905 px apart (750 and
                            // 1655). They are drawn after the dashed line, so they cover it
                            // wherever the two meet.
                            if (item.SlotIndex == 0) DrawOverlay(g, stickerImg, new Point(255, 750), new Size(190, 190), transparent: true);
                            if (item.SlotIndex == 1) DrawOverlay(g, stickerImg, new Point(255, 1655), new Size(190, 190), transparent: true);
                        }
                    }
                }

                // The QR code is built after the Graphics is released, and is skipped for a
                // preview.
                Bitmap qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
                return new ImageProcessResponse { Success = true, Image = result, QR = qrCode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Disposes the partly drawn canvas. A failure in QR generation also ends here,
                // after the drawing block has already closed.
                result?.Dispose();
                return new ImageProcessResponse { Success = false, Message = "Error: " + ex.Message };
            }
        }
        #endregion
        #region SelfiRetro
        /// <summary>
        /// Three photos, each drawn twice so the sheet holds two identical 600 px wide strips, with
        /// a theme layer drawn over the photos.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiRetro(ImageProcessRequest request)
        {
            // Held outside the try so the catch can dispose it.
            Bitmap result = null;
            try
            {
                // Requests three slots. Each photo is used in both the left and the right strip.
                var capturedImages = BuildCapturedSlots(request.Captureds, 3);
                var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);
                // The overlay layer is the selected theme's Layer. It is drawn after the photos, so
                // it covers them, and before the logo, text and stickers, which stay on top of it.
                var selectedLayer = selectedTheme?.Layer;
                // Canvas 1200x1800 untuk 4R (2 kolom x 3 baris)
                result = new Bitmap(1200, 1800);
                // The three filtered photos are disposed only once, when this block ends, even
                // though each one is drawn twice.
                using (Graphics g = Graphics.FromImage(result))
                using (var textBrush = GetBrush(selectedPallete?.Foreground))
                using (var photoStrip1 = FilterImage(capturedImages[0].Path, request.FilterType))
                using (var photoStrip2 = FilterImage(capturedImages[1].Path, request.FilterType))
                using (var photoStrip3 = FilterImage(capturedImages[2].Path, request.FilterType))
                {
                    // Background
                    if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                        g.Clear(ColorTranslator.FromHtml(selectedPallete.Background));
                    // Print image
                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        // The theme print is stretched over the full sheet under the photos.
                        using (var printImage = new Bitmap(selectedTheme.Print))
                            g.DrawImage(printImage, 0, 0, 1200, 1800);
                    }

                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The right strip repeats the left one 600 px to the right (300 and 900), with
                    // rows 577 px apart (306, 883, 1460).
                    var photoSlots = new[]
                    {
                        (photoStrip1, new Point(300, 306)),
                        (photoStrip2, new Point(300, 883)),
                        (photoStrip3, new Point(300, 1460)),
                        (photoStrip1, new Point(900, 306)),
                        (photoStrip2, new Point(900, 883)),
                        (photoStrip3, new Point(900, 1460))
                    };
                    // Radius 0 and a 530x542 box for all six photos.
                    foreach (var (photo, position) in photoSlots)
                        DrawCapturedImage(g, photo, position, new Size(530, 542), 0);
                    // The layer path comes from the selected theme; with no theme or an empty
                    // path, no layer is drawn.
                    if (!string.IsNullOrEmpty(selectedLayer))
                    {
                        using (var layerImage = new Bitmap(selectedLayer))
                            g.DrawImage(layerImage, 0, 0, 1200, 1800);
                    }
                    // On a final print each strip gets its own logo and its own copy of the three
                    // texts, so both halves stay complete once the sheet is cut.
                    if (!request.IsPreview)
                    {
                        // The logo is loaded once and drawn below each strip at y=1762.
                        using (var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                        {
                            DrawOverlay(g, logo, new Point(300, 1762), transparent: false);
                            DrawOverlay(g, logo, new Point(900, 1762), transparent: false);
                        }
                        // Rotated 270 degrees, 15 px inside each strip's right edge (x=585 and
                        // x=1185), at the same y as the three photo rows.
                        DrawTextCentered(g, request.Text, Font14, textBrush, new PointF(600 - 15, 1460), 270);
                        DrawTextCentered(g, request.Text, Font14, textBrush, new PointF(1200 - 15, 1460), 270);

                        DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(600 - 15, 883), 270);
                        DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, textBrush, new PointF(1200 - 15, 883), 270);

                        DrawTextCentered(g, ApiHandler.DomainName, Font14, textBrush, new PointF(600 - 15, 306), 270);
                        DrawTextCentered(g, ApiHandler.DomainName, Font14, textBrush, new PointF(1200 - 15, 306), 270);
                    }
                    // Stickers
                    var stickers = request.SelectedMenu.Stickers
                        .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                        .OrderBy(f => f.SlotIndex.Value)
                        .ToList();
                    // Every sticker is drawn twice, 600 px apart, so both strips match. Slots
                    // above 2 are skipped.
                    foreach (var item in stickers)
                    {
                        using (var stickerImg = new Bitmap(item.Sticker))
                        {
                            // Slot 0: baris atas (Y=510) - kiri & kanan
                            if (item.SlotIndex == 0)
                            {
                                // Slot 0 goes at x=110, on the left side of the top row.
                                DrawOverlay(g, stickerImg, new Point(110, 510), new Size(190, 190), transparent: false);
                                DrawOverlay(g, stickerImg, new Point(710, 510), new Size(190, 190), transparent: false);
                            }
                            else if (item.SlotIndex == 1)
                            {
                                // Slot 1 goes on the right side of the middle row (x=490 and
                                // 1090), unlike slots 0 and 2, which sit on the left.
                                DrawOverlay(g, stickerImg, new Point(490, 1070), new Size(190, 190), transparent: false);
                                DrawOverlay(g, stickerImg, new Point(1090, 1070), new Size(190, 190), transparent: false);
                            }
                            else if (item.SlotIndex == 2)
                            {
                                // Slot 2 goes on the bottom row, at the same x values as slot 0.
                                DrawOverlay(g, stickerImg, new Point(110, 1630), new Size(190, 190), transparent: false);
                                DrawOverlay(g, stickerImg, new Point(710, 1630), new Size(190, 190), transparent: false);
                            }
                        }
                    }
                }
                // The QR code is skipped for a preview; otherwise it is 130x130 and built from
                // ImageId.
                Bitmap qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
                return new ImageProcessResponse { Success = true, Image = result, QR = qrCode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Disposes the canvas so a failed request does not leave it open.
                result?.Dispose();
                return new ImageProcessResponse { Success = false, Message = "Error: " + ex.Message };
            }
        }
        #endregion
        #region SelfiBoom, SelfiLoop, SelfiWave, SelfiPrime, SelfiMix, SelfiCute, SelfiRoll
        // These layouts share the shape of Selfi4Cut and differ only in where the photos, stickers,
        // logo and texts go; DrawLayout draws them.
        [LogAspect]
        public static ImageProcessResponse SelfiBoom(ImageProcessRequest request)
            // Four 560x800 photos in a 2x2 grid, footer below.
            => DrawLayout(request, new[] { new Point(300, 430), new Point(900, 430), new Point(300, 1270), new Point(900, 1270) },
                new Size(560, 800), 30, new Size(180, 300), 150, Footer(1735));

        /// <summary>
        /// Three photos, 560 px apart in y, each 1100 wide.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiLoop(ImageProcessRequest request)
            // Three wide 1100x520 photos stacked in one column, footer below.
            => DrawLayout(request, new[] { new Point(600, 300), new Point(600, 860), new Point(600, 1420) },
                new Size(1100, 520), 30, new Size(430, 140), 190, Footer(1740));

        /// <summary>
        /// The photo positions alternate between x=400 and x=800, so each photo is 400 px off from
        /// the one before it.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiWave(ImageProcessRequest request)
            // Three 700x520 photos swinging left, right, left down the sheet, footer below.
            => DrawLayout(request, new[] { new Point(400, 300), new Point(800, 860), new Point(400, 1420) },
                new Size(700, 520), 30, new Size(270, 180), 150, Footer(1740));

        /// <summary>
        /// With radius 0, the four photos are stacked 410 px apart (230, 640, 1050, 1460).
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiPrime(ImageProcessRequest request)
            // Four 1000x380 photos in one column, the texts rotated along the right edge as in
            // Selfi4Cut and the logo below.
            => DrawLayout(request, new[] { new Point(560, 230), new Point(560, 640), new Point(560, 1050), new Point(560, 1460) },
                new Size(1000, 380), 0, new Size(420, 110), 140, (g, brush, text) =>
                {
                    // A single logo below the column, at the photos' x of 560.
                    DrawLogo(g, new Point(560, 1730));
                    // The text positions match the y values of the first, middle and last photos,
                    // at x=1130.
                    DrawTexts(g, text, brush, 270, new PointF(1130, 1460), new PointF(1130, 845), new PointF(1130, 230));
                });

        /// <summary>
        /// Row and column come from the index: i=5 gives column 5 % 3 = 2, so x = 210 + 780 = 990,
        /// and row 5 / 3 = 1, so y = 290 + 540 = 830. Nine captures are requested, so sticker slots
        /// 0 to 8 are valid.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiMix(ImageProcessRequest request)
            // Nine 360x480 photos in a 3x3 grid (columns 390 px, rows 540 px apart), footer below.
            => DrawLayout(request, Enumerable.Range(0, 9).Select(i => new Point(210 + 390 * (i % 3), 290 + 540 * (i / 3))).ToArray(),
                new Size(360, 480), 20, new Size(120, 180), 100, Footer(1710));

        /// <summary>
        /// The order of the positions sets the slot numbers: 0 and 1 top, 2 the middle, 3 and 4
        /// bottom.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiCute(ImageProcessRequest request)
            // Five 540x500 photos as the five on a die: two rows of two with one in the middle,
            // footer below.
            => DrawLayout(request, new[] { new Point(310, 290), new Point(890, 290), new Point(600, 840), new Point(310, 1390), new Point(890, 1390) },
                new Size(540, 500), 40, new Size(190, 170), 130, Footer(1720));

        /// <summary>
        /// Only the left strip's three positions are listed. copyOffset 600 makes DrawLayout draw
        /// every photo and sticker again at x+600, so three captures fill six boxes.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiRoll(ImageProcessRequest request)
            // Two identical strips (x=300 and x=900) of three 520x520 photos, so the sheet can be
            // cut at x=600; texts rotated along each strip's right edge as in SelfiRetro.
            => DrawLayout(request, new[] { new Point(300, 300), new Point(300, 860), new Point(300, 1420) },
                new Size(520, 520), 0, new Size(180, 180), 150, (g, brush, text) =>
                {
                    // The logos for both strips, loaded once and drawn twice.
                    DrawLogo(g, new Point(300, 1740), new Point(900, 1740));
                    // The three texts are drawn at x=585 and again at x=1185, one set per strip.
                    foreach (var x in new[] { 600 - 15, 1200 - 15 })
                        DrawTexts(g, text, brush, 270, new PointF(x, 1420), new PointF(x, 860), new PointF(x, 300));
                }, copyOffset: 600);

        /// <summary>
        /// Background colour of the selected palette, the selected theme's print behind the photos,
        /// the photos (box centres at positions, and again copyOffset px to the right when it is set),
        /// the menu's layer on top, the footer (logo and texts) and QR only on a final print, and
        /// sticker slot i on the lower right corner of photo i.
        /// </summary>
        private static ImageProcessResponse DrawLayout(ImageProcessRequest request, Point[] positions, Size box, int radius,
            Size stickerOffset, int stickerSize, Action<Graphics, Brush, string> footer, int copyOffset = 0)
        {
            // The filtered photos are collected here so that the finally block can dispose every
            // one already made, even when a later FilterImage call throws.
            var photos = new List<Bitmap>();
            // Held outside the try so the catch can dispose it.
            Bitmap result = null;
            try
            {
                // One capture slot per position, so the length of the positions array decides how
                // many photos a layout needs.
                var capturedImages = BuildCapturedSlots(request.Captureds, positions.Length);
                // The first selected palette and theme are used, and either may be null.
                var selectedPallete = request.SelectedMenu.Pallets.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.Themes.FirstOrDefault(f => f.IsSelected);
                // A null theme also means no layer.
                var selectedLayer = selectedTheme?.Layer;
                // Holds the offsets each photo and sticker is drawn at: only (0,0) when copyOffset
                // is 0 or less, and (0,0) plus (copyOffset,0) otherwise. With SelfiRoll's 600, the
                // photo at (300,860) is drawn again at (900,860).
                var copies = copyOffset > 0 ? new[] { new Size(0, 0), new Size(copyOffset, 0) } : new[] { new Size(0, 0) };
                // Every photo is filtered before the canvas exists, so a bad file fails the call
                // before any drawing is done.
                foreach (var item in capturedImages)
                    photos.Add(FilterImage(item.Path, request.FilterType));

                // The same fixed sheet as the other layouts, and the size the print and layer are
                // stretched to.
                result = new Bitmap(1200, 1800);
                // The Graphics and the brush are disposed at the end of this block; the photos are
                // disposed in finally.
                using (Graphics g = Graphics.FromImage(result))
                using (var textBrush = GetBrush(selectedPallete?.Foreground))
                {
                    // Without a selected palette or a background colour, the sheet is not cleared.
                    if (selectedPallete != null && !string.IsNullOrEmpty(selectedPallete.Background))
                        g.Clear(ColorTranslator.FromHtml(selectedPallete.Background));
                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        // The print is stretched over the full sheet, under the photos.
                        using (var printImage = new Bitmap(selectedTheme.Print))
                            g.DrawImage(printImage, 0, 0, 1200, 1800);
                    }

                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Photo i goes to positions[i] plus each offset in copies, so photo order and
                    // position order must match.
                    for (int i = 0; i < positions.Length; i++)
                        foreach (var copy in copies)
                            DrawCapturedImage(g, photos[i], positions[i] + copy, box, radius);
                    // The layer is drawn over the photos but under the footer and stickers.
                    if (!string.IsNullOrEmpty(selectedLayer))
                    {
                        using (var layerImage = new Bitmap(selectedLayer))
                            g.DrawImage(layerImage, 0, 0, 1200, 1800);
                    }
                    // The footer delegate receives the brush built from the palette's foreground
                    // and the request text. A preview skips it.
                    if (!request.IsPreview)
                        footer(g, textBrush, request.Text);
                    // A null SlotIndex fails the lifted < comparison and is left out, as is any
                    // slot at or beyond the photo count. Each sticker lands at its photo's
                    // position plus stickerOffset and each copy offset; for SelfiBoom slot 0 that
                    // is (300,430) + (180,300) = (480,730).
                    foreach (var item in request.SelectedMenu.Stickers.Where(f => f.IsSelected && f.SlotIndex < positions.Length).OrderBy(f => f.SlotIndex.Value))
                        using (var stickerImg = new Bitmap(item.Sticker))
                            foreach (var copy in copies)
                                DrawOverlay(g, stickerImg, positions[item.SlotIndex.Value] + stickerOffset + copy, new Size(stickerSize, stickerSize), transparent: false);
                }

                // Made after the Graphics is released, and skipped for a preview.
                Bitmap qrCode = request.IsPreview ? null : GenerateQRCode(request.ImageId, 130, 130);
                // The caller takes ownership of Image and QR. The photos in the list are still
                // disposed by finally.
                return new ImageProcessResponse { Success = true, Image = result, QR = qrCode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Disposes the canvas, while finally disposes whatever photos were already
                // filtered.
                result?.Dispose();
                return new ImageProcessResponse { Success = false, Message = "Error: " + ex.Message };
            }
            finally
            {
                // Runs on both success and failure, so each filtered photo is released once the
                // sheet is drawn or abandoned.
                photos.ForEach(p => p.Dispose());
            }
        }

        // The logo, the date line, the device name and the web address along the bottom at y.
        private static Action<Graphics, Brush, string> Footer(int y) => (g, brush, text) =>
        {
            // One unrotated row at height y: the logo at x=150, then the three texts 300 px apart.
            DrawLogo(g, new Point(150, y));
            // The date line at x=450, the device name at x=750 and the web address at x=1050, all
            // unrotated.
            DrawTexts(g, text, brush, 0, new PointF(450, y), new PointF(750, y), new PointF(1050, y));
        };

        /// <summary>
        /// Draws one logo at each given position.
        /// </summary>
        private static void DrawLogo(Graphics g, params Point[] positions)
        {
            // The logo file is read once per call, however many positions are passed, and disposed
            // after the last draw.
            using (var logo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                foreach (var position in positions)
                    DrawOverlay(g, logo, position, transparent: false);
        }

        // The date line, the device name and the web address, centred at the three points.
        private static void DrawTexts(Graphics g, string text, Brush brush, int angle, PointF textAt, PointF deviceAt, PointF domainAt)
        {
            // All three texts share Font14, the brush and the angle; only their points differ.
            DrawTextCentered(g, text, Font14, brush, textAt, angle);
            DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, Font14, brush, deviceAt, angle);
            DrawTextCentered(g, ApiHandler.DomainName, Font14, brush, domainAt, angle);
        }
        #endregion
    }
}
