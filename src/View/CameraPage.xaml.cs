/*
 * Hosts the camera session page. On load it may first ask the user to choose between Logitech
 * cameras, then opens a session on MainViewModel; with no camera configured it keeps showing the
 * phone upload popup instead. The view model raises PreviewAnimationRequested, and the page shows
 * the preview layer, starts the preview and flash storyboards, and hides the layer again when the
 * preview storyboard completes. Unloading clears the active flag, removes both subscriptions and
 * closes the session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SelfUI.ViewModel;
using SelfUI.Handlers;
using SelfUI.Utilities;
using Manager.CameraHandlers;
using System.Threading.Tasks;

namespace SelfUI.View
{
    public partial class CameraPage : Page
    {
        private Storyboard _previewStoryboard;
        /// <summary>
        /// Set on load and cleared on unload; the upload-popup loop checks it so it stops once the
        /// page is gone.
        /// </summary>
        private bool _isPageActive = false;

        public CameraPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;

            // Animation request event subscription
            MainViewModel.Instance.PreviewAnimationRequested += OnPreviewAnimationRequested;

            // Preview Storyboard'ı XAML'dan alıyoruz
            _previewStoryboard = (Storyboard)this.Resources["PreviewAnimationStoryboard"];

            // Storyboard tamamlandığında çağrılacak event'i abone ol
            if (_previewStoryboard != null)
            {
                _previewStoryboard.Completed += Storyboard_Completed;
            }
        }

        [LogAspect]
        private void OnPreviewAnimationRequested()
        {
            // Invoke runs the work on the UI thread and blocks the raising thread until it
            // finishes, so the event may be raised from any thread.
            this.Dispatcher.Invoke(() =>
            {
                MainViewModel.Instance.PreviewAnimationVisibility = Visibility.Visible;
                _previewStoryboard?.Begin();

                // Flaş animasyonunu tetikle
                Storyboard flashStoryboard = (Storyboard)this.FindResource("FlashEffectStoryboard");
                // FindResource throws when the key is missing, unlike the Resources indexer used
                // for the preview storyboard, which yields null.
                flashStoryboard?.Begin();
            });
        }

        [LogAspect]
        private void Storyboard_Completed(object sender, EventArgs e)
        {
            MainViewModel.Instance.PreviewAnimationVisibility = Visibility.Hidden;
        }

        protected override void OnManipulationBoundaryFeedback(System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event stops the window from bouncing when a touch pan reaches the edge
            // of the content.
            e.Handled = true;
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = true;

            if (MainViewModel.Instance.Device.Camera.Type == Enums.CAMERA_TYPES.LOGITECH)
            {
                // With two or more cameras the popup sets SelectedCameraIndex before the session
                // is opened below.
                if (LogitechCameraHandler.Instance.AvailableCameraCount >= 2)
                {
                    CameraSelectionPopup popup = new CameraSelectionPopup();
                    popup.ShowDialog();
                }
            }

            if (MainViewModel.Instance.Device.Camera.Type != Enums.CAMERA_TYPES.NONE)
            {
                MainViewModel.Instance.OpenSession();
            }
            else
            {
                // Each pass reopens the popup; a true result ends the loop, otherwise it waits 250
                // ms and repeats until a camera type is set or the page unloads.
                while (MainViewModel.Instance.Device.Camera.Type == Enums.CAMERA_TYPES.NONE && _isPageActive)
                {
                    PhoneUploadPopup popup = new PhoneUploadPopup();
                    bool? result = popup.ShowDialog();

                    if (result == true)
                    {
                        break;
                    }

                    await Task.Delay(250);
                }
            }
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = false;
            MainViewModel.Instance.PreviewAnimationRequested -= OnPreviewAnimationRequested;
            
            if (_previewStoryboard != null)
            {
                _previewStoryboard.Completed -= Storyboard_Completed;
            }

            MainViewModel.Instance.CloseSession();
        }

        [LogAspect]
        private void Image_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Player.Play(Enums.SOUND_TYPES.CLICK);

            PhoneUploadPopup popup = new PhoneUploadPopup();
            popup.ShowDialog();
        }
    }
}
