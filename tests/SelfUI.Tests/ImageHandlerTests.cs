/*
 * Checks ImageHandler's picture steps with files and bitmaps only, without the server. The tests
 * cover scaling and cropping to each layout's photo box, where a crop window lands, how captures
 * map to slots, the colour filters, and that a layout draws the selected theme's layer. Every file
 * is written under a new GUID in the temp folder and removed in finally, so runs do not clash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using Xunit;

namespace SelfUI.Tests
{
    public class ImageHandlerTests
    {
        /// <summary>
        /// Each row pairs a layout with its crop: SELFIBOOM takes the window 0.35 of the way down
        /// the spare height, and SELFI4CUT takes it from the centre.
        /// </summary>
        [Theory]
        [InlineData(MENU_TYPES.SELFI4CUT, false)]
        [InlineData(MENU_TYPES.SELFIBOOM, true)]
        public void ShotProcessing_GivesTheLayoutsPhotoSize(MENU_TYPES type, bool offset)
        {
            // As MainViewModel processes a shot: scale to fill, then crop to the layout's box.
            var size = ImageHandler.GetCapturedSizes(type).FirstOrDefault();
            // One source is wider than the box's aspect and one is taller, so ScaleToFill is
            // checked with each axis as the limiting one.
            foreach (var source in new[] { new Bitmap(1920, 1080), new Bitmap(700, 1500) })
                using (source)
                using (var scaled = ImageHandler.ScaleToFill(source, size.width, size.height))
                using (var cropped = offset ? ImageHandler.CropWithVerticalOffset(scaled, size.width, size.height, 0.35f)
                                            : ImageHandler.CropCenter(scaled, size.width, size.height))
                {
                    // Filling means the scaled image covers the box on both axes, so the crop
                    // window always fits inside it.
                    Assert.True(scaled.Width >= size.width && scaled.Height >= size.height);
                    Assert.Equal(new Size(size.width, size.height), cropped.Size);
                }
        }

        [Fact]
        public void CropWithVerticalOffset_PutsTheWindowTopAtTheFractionOfTheSpareHeight()
        {
            // Rows 0-99 red, 100-199 blue: a 100 px window at 0.5 of the 100 spare px starts at 50.
            using (var source = new Bitmap(10, 200))
            {
                using (var g = Graphics.FromImage(source))
                {
                    g.FillRectangle(Brushes.Red, 0, 0, 10, 100);
                    g.FillRectangle(Brushes.Blue, 0, 100, 10, 100);
                }
                // An offset of 0 puts the window at rows 0-99, which are all red, so row 98 is
                // red.
                using (var top = ImageHandler.CropWithVerticalOffset(source, 10, 100, 0f))
                using (var middle = ImageHandler.CropCenter(source, 10, 100))
                {
                    Assert.Equal(Color.Red.ToArgb(), top.GetPixel(5, 98).ToArgb());
                    // CropCenter behaves like an offset of 0.5: the window starts at source row
                    // 50. Window row 48 is then source row 98 (red), and row 52 is source row 102
                    // (blue), two pixels either side of the colour change.
                    Assert.Equal(Color.Red.ToArgb(), middle.GetPixel(5, 48).ToArgb());
                    Assert.Equal(Color.Blue.ToArgb(), middle.GetPixel(5, 52).ToArgb());
                }
            }
        }

        [Fact]
        public void BuildCapturedSlots_PlacesSelectedCapturesBySlot_AndPadsTheRest()
        {
            var captureds = new List<CapturedModel>
            {
                new CapturedModel { Path = "a.jpg", IsSelected = true, SlotIndex = 2 },
                new CapturedModel { Path = "b.jpg" },
                new CapturedModel { Path = "c.jpg", IsSelected = true, SlotIndex = 0 },
            };

            // Only selected captures are placed, each at its SlotIndex. The unselected b.jpg is
            // dropped. Slots 1 and 3 receive no capture and come back with a null Path, and the
            // result has the requested 4 entries.
            var slots = ImageHandler.BuildCapturedSlots(captureds, 4);

            Assert.Equal(new[] { "c.jpg", null, "a.jpg", null }, slots.Select(s => s.Path));
        }

        [Fact]
        public void FilterImage_KeepsTheSize_AndRetroAndRoseChangeTheColours()
        {
            var path = Path.Combine(Path.GetTempPath(), "ih-filter-" + Guid.NewGuid() + ".png");
            try
            {
                using (var source = new Bitmap(40, 30))
                {
                    using (var g = Graphics.FromImage(source))
                        g.Clear(Color.FromArgb(60, 140, 200));
                    // PNG is lossless, so the NORMAL result can be compared with the exact fill
                    // colour 60, 140, 200.
                    source.Save(path, ImageFormat.Png);
                }

                using (var normal = ImageHandler.FilterImage(path, FILTER_TYPES.NORMAL))
                using (var retro = ImageHandler.FilterImage(path, FILTER_TYPES.RETRO))
                using (var rose = ImageHandler.FilterImage(path, FILTER_TYPES.ROSE))
                {
                    foreach (var image in new[] { normal, retro, rose })
                        Assert.Equal(new Size(40, 30), image.Size);
                    var original = normal.GetPixel(20, 15);
                    // The NORMAL filter leaves the pixel unchanged, which gives the baseline for
                    // the retro and rose checks.
                    Assert.Equal(Color.FromArgb(60, 140, 200).ToArgb(), original.ToArgb());
                    // Sepia warms: red above blue. Rose lifts red and lowers green.
                    var r = retro.GetPixel(20, 15);
                    // The source has blue 200 above red 60, so retro has to reverse that order and
                    // also raise red above 60.
                    Assert.True(r.R > r.B && r.R > original.R);
                    var p = rose.GetPixel(20, 15);
                    Assert.True(p.R > original.R && p.G < original.G);
                }

                // A missing file fails, which turns a layout short of captures into Success = false.
                Assert.ThrowsAny<Exception>(() => ImageHandler.FilterImage(path + ".missing", FILTER_TYPES.NORMAL));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Layouts_DrawTheSelectedThemesLayer_NotAnEarlierThemes()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ih-layer-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                // Writes a solid 60x90 PNG of one colour into the test folder and returns its
                // path.
                string Save(string name, Color color)
                {
                    var path = Path.Combine(dir, name + ".png");
                    using (var image = new Bitmap(60, 90))
                    {
                        using (var g = Graphics.FromImage(image))
                            g.Clear(color);
                        image.Save(path, ImageFormat.Png);
                    }
                    return path;
                }
                var photo = Save("photo", Color.Gray);
                var menu = new MenuModel();
                // The unselected red theme comes first, so a layout that simply took the first
                // theme would show red.
                menu.Themes.Add(new ThemeModel { Layer = Save("other", Color.Red) });
                menu.Themes.Add(new ThemeModel { Layer = Save("chosen", Color.Blue), IsSelected = true });
                var request = new ImageProcessRequest { SelectedMenu = menu, IsPreview = true };
                // All four slots, 0 to 3, get a selected capture, so the layout is not short of
                // photos.
                for (int i = 0; i < 4; i++)
                    request.Captureds.Add(new CapturedModel { Path = photo, IsSelected = true, SlotIndex = i });

                // SelfiRetro and SelfiLove pick the layer the same way but need MainViewModel,
                // which Mono cannot load.
                var response = ImageHandler.SelfiBoom(request);
                // Passing Message as the failure text shows the layout's own reason if it fails.
                Assert.True(response.Success, response.Message);
                using (response.Image)
                    Assert.Equal(Color.Blue.ToArgb(), response.Image.GetPixel(600, 900).ToArgb());
            }
            finally
            {
                // A recursive delete removes the folder together with every PNG written to it.
                Directory.Delete(dir, true);
            }
        }
    }
}
