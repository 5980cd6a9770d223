/*
 * Runs the biometric capture page. The constructor shows a rules dialog first. Loading starts a
 * logo animation, then either opens a camera session through the shared MainViewModel or, when no
 * camera type is set, keeps offering a phone upload dialog. Unloading clears the active flag that
 * ends that loop, stops the animation and closes the session, so the session's open and close
 * follow the page's Loaded and Unloaded events.
 */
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
        /// <summary>
        /// Set by Loaded and cleared by Unloaded; the phone upload loop checks it on each pass, so
        /// leaving the page stops further prompts.
        /// </summary>
        private bool _isPageActive = false;

        public BiometricCameraPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            BiometricRulesPopup popup = new BiometricRulesPopup();
            // ShowDialog blocks until the rules dialog closes, so construction waits on the user.
            popup.ShowDialog();
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops the window from shifting when a touch pan reaches
            // its edge.
            e.Handled = true;
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = true;
            Storyboard storyboard = (Storyboard)Resources["LogoLoadingStoryboard"];
            storyboard.Begin();

            MainViewModel.Instance.RemainCaptureCount = 1;

            // The selection dialog appears only with two or more Logitech cameras; with one there
            // is nothing to choose.
            if (MainViewModel.Instance.Device.Camera.Type == CAMERA_TYPES.LOGITECH && LogitechCameraHandler.Instance.AvailableCameraCount >= 2)
            {
                CameraSelectionPopup cameraPopup = new CameraSelectionPopup();
                cameraPopup.ShowDialog();
            }

            if (MainViewModel.Instance.Device.Camera.Type != CAMERA_TYPES.NONE)
            {
                MainViewModel.Instance.OpenSession();
                return;
            }

            // The camera type is read again on each pass, so the loop ends if it changes, if the
            // page unloads, or when the dialog returns true; a false or null result waits 250 ms
            // and shows the dialog again.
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
            // Paired with OpenSession in Page_Loaded.
            MainViewModel.Instance.CloseSession();
        }

        [LogAspect]
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.Instance.PrintImage();
        }
    }
}
