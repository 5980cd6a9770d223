using Manager.CameraHandlers;
using Newtonsoft.Json.Linq;
using QRCoder;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SelfUI.View
{
    public partial class BiometricCameraPage : Page
    {
        private bool _isPageActive = false;

        /// <summary>
        /// Shows the photo rules as a modal dialog before the page is loaded, so the customer must
        /// dismiss them before camera selection or capture starts.
        /// </summary>
        public BiometricCameraPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            BiometricRulesPopup popup = new BiometricRulesPopup();
            popup.ShowDialog();
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking boundary feedback handled stops WPF from shifting the whole window when a
            // touch pan reaches the edge of a scrollable area.
            e.Handled = true;
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before any awaited work; Page_Unloaded clears it, which is the only way the
            // phone-upload loop below ends without a successful upload.
            _isPageActive = true;
            Storyboard storyboard = (Storyboard)Resources["LogoLoadingStoryboard"];
            storyboard.Begin();

            // Each visit to the page starts with exactly one capture allowed.
            MainViewModel.Instance.RemainCaptureCount = 1;

            // The camera choice is offered only for Logitech cameras and only when at least two
            // are attached; with one camera there is nothing to choose.
            if (MainViewModel.Instance.Device.Camera.Type == CAMERA_TYPES.LOGITECH && LogitechCameraHandler.Instance.AvailableCameraCount >= 2)
            {
                CameraSelectionPopup cameraPopup = new CameraSelectionPopup();
                cameraPopup.ShowDialog();
                cameraPopup = null;
            }

            // A session is opened only when some camera type is configured; CloseSession in
            // Page_Unloaded pairs with it.
            if (MainViewModel.Instance.Device.Camera.Type != CAMERA_TYPES.NONE)
            {
                MainViewModel.Instance.OpenSession();
                return;
            }

            // With no camera, the phone-upload dialog is shown again after every cancel until an
            // upload succeeds or the page unloads. The 250 ms delay yields to the dispatcher so
            // Unloaded can run and clear the flag between dialogs.
            while (MainViewModel.Instance.Device.Camera.Type == CAMERA_TYPES.NONE && _isPageActive)
            {
                PhoneUploadPopup phonePopup = new PhoneUploadPopup();
                bool? result = phonePopup.ShowDialog();
                if (result == true) return;
                await Task.Delay(250);
            }
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = false;
            Storyboard storyboard = (Storyboard)Resources["LogoLoadingStoryboard"];
            storyboard.Stop();
            MainViewModel.Instance.CloseSession();
        }

        [LogAspect]
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var vm = MainViewModel.Instance;

            try
            {
                Player.Play(SOUND_TYPES.PRINT);

                // Nothing is saved, printed or uploaded when no image has been captured; the click
                // just plays the sound.
                if (vm.OrginalPrintImage != null)
                {
                    // GetImageDecoders returns codec info carrying the same format GUID and is
                    // used here as the JPEG encoder for all three saves, each at quality 100.
                    var encoder = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var encoderParameters = new EncoderParameters(1);
                    encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)100);
                    
                    vm.OrginalPrintImage.Save(vm.OrginalPrintImagePath, encoder, encoderParameters);
                    vm.OrginalPrintBiometricQRImage?.Save(vm.OrginalPrintBiometricQRImagePath, encoder, encoderParameters);

                    int marginX = vm.Device.Printer.MarginX;
                    int marginY = vm.Device.Printer.MarginY;

                    // The canvas is enlarged by the printer margins so the offset image is not
                    // clipped, e.g. a 600x800 image with margins 20 and 10 gives a 620x810 canvas.
                    using (Bitmap bitmap = new Bitmap(vm.OrginalPrintImage.Width + marginX, vm.OrginalPrintImage.Height + marginY))
                    {
                        // 300 dpi is set so the printed size follows from the pixel count.
                        bitmap.SetResolution(300f, 300f);
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.Clear(Color.White);
                            switch (vm.Device.Printer.Type)
                            {
                                case PRINTER_TYPES.DNP:
                                    // DNP uses both margins; Kodak below uses only the horizontal
                                    // one and leaves the extra height as white space at the
                                    // bottom.
                                    graphics.DrawImage(vm.OrginalPrintImage, new Rectangle(marginX, marginY, vm.OrginalPrintImage.Width, vm.OrginalPrintImage.Height));
                                    break;
                                case PRINTER_TYPES.KODAK:
                                    graphics.DrawImage(vm.OrginalPrintImage, new Rectangle(marginX, 0, vm.OrginalPrintImage.Width, vm.OrginalPrintImage.Height));
                                    break;
                            }
                        }
                        // Kodak output is turned 90 degrees after drawing, so its margin ends up
                        // on a different edge of the paper.
                        if (vm.Device.Printer.Type == PRINTER_TYPES.KODAK)
                            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        
                        bitmap.Save(vm.ShiftedPrintImagePath, encoder, encoderParameters);
                    }

                    bool isQueued = false;
                    switch (vm.Device.Printer.Type)
                    {
                        case PRINTER_TYPES.DNP:
                            Manager.DnpHandlers.DnpResult dnpCheck = Manager.DnpHandlers.DnpHandler.Check();
                            if (dnpCheck.Success)
                            {
                                int count = dnpCheck.Count;
                                int retry = 0;
                                // A count of zero right after a successful check is queried up to
                                // three more times; a failed recheck stops retrying. A final zero
                                // leaves the stored paper count unchanged.
                                while (count == 0 && retry < 3)
                                {
                                    retry++;
                                    var check = Manager.DnpHandlers.DnpHandler.Check();
                                    if (check.Success) count = check.Count; else break;
                                }
                                if (count > 0) vm.Device.RemainPaper = count;
                                // The session is closed before printing, whatever the print
                                // result.
                                vm.CloseSession();
                                var result = Manager.DnpHandlers.DnpHandler.Print(vm.ShiftedPrintImagePath, vm.Menu.Count, false);
                                if (result.Success) isQueued = true;
                            }
                            else
                            {
                                LogHandler.Log($"Dnp Printer Hata: {dnpCheck.Message}", true);
                                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, dnpCheck.Message, 60);
                                popup.ShowDialog();
                            }
                            break;
                        case PRINTER_TYPES.KODAK:
                            Manager.KodakHandlers.KodakResult kodakCheck = Manager.KodakHandlers.KodakHandler.Check();
                            if (kodakCheck.Success)
                            {
                                int count = kodakCheck.Count;
                                int retry = 0;
                                while (count == 0 && retry < 3)
                                {
                                    retry++;
                                    var check = Manager.KodakHandlers.KodakHandler.Check();
                                    if (check.Success) count = check.Count; else break;
                                }
                                if (count > 0) vm.Device.RemainPaper = count;
                                vm.CloseSession();
                                var result = Manager.KodakHandlers.KodakHandler.Print(vm.ShiftedPrintImagePath, vm.Menu.Count, false);
                                if (result.Success) isQueued = true;
                            }
                            else
                            {
                                LogHandler.Log($"Kodak Printer Hata: {kodakCheck.Message}", true);
                                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, kodakCheck.Message, 60);
                                popup.ShowDialog();
                            }
                            break;
                    }

                    // Upload, the printing popup and moving to the next page happen only when the
                    // print job was accepted; a failed print stays on this page without a message.
                    if (isQueued)
                    {
                        // Not awaited, so the upload runs while the printing popup is shown.
                        vm.UploadImageAsync();
                        PrinterPopup printerPopup = new PrinterPopup();
                        printerPopup.ShowDialog();
                        vm.NextCameraPage();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged only; the customer sees no error and stays on this page.
                LogHandler.Log($"An error occurred during the print process: {ex.Message}", false);
            }
        }
    }
}
