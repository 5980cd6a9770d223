/*
 * Runs one customer session of a paid photo-printing flow as a shared view model: page navigation,
 * payment, camera capture, layout choices, preview rendering, printing and upload. Pages bind to
 * its properties and commands through Instance, and each page change runs side effects in the
 * CurrentPage setter; entering the menu page wipes the session through ClearCache. Once cash notes
 * (OnStacked) or a card result (PaymentHandler) cover the price, the camera page opens. There
 * TakePicture runs a timed shot loop on a worker thread, and each photo comes back through
 * MainCamera_DownloadReady or Instance_OnSnapshot into Captureds. Photo, pallet, theme, sticker
 * and filter choices each start GeneratePreview on a worker thread. GeneratePrint renders the
 * full-size image that PrintImage saves, shifts by the printer margins and queues.
 */
using AutoUpdaterDotNET;
using EOSDigital.API;
using EOSDigital.SDK;
using Manager.ArduinoHandlers;
using Manager.CameraHandlers;
using Manager.HuginHandlers;
using Manager.RaspberryHandlers;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Point = System.Windows.Point;

namespace SelfUI.ViewModel
{
    /// <summary>
    /// Instance builds one object lazily, and every page reads the same commands, collections and
    /// session state from it. ClearCache resets that object between customers; no new instance is
    /// created in this class.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Field
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the constructor once, on the first
        /// read of Instance, even when several threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<MainViewModel> _instance = new(() => new MainViewModel());
        private Page _currentPage;
        private MenuModel _menu = new MenuModel();
        private DeviceModel _device;
        private BarcodeModel _barcode;
        private PaymentModel _payment;
        private CountryModel _source;
        private CountryModel _destination;
        private DocumentModel _document;
        private bool _posPaymentSuccess;
        /// <summary>
        /// Passed to LogitechCameraHandler.Connect as the device index when OpenSession connects a
        /// LOGITECH camera. ClearCache sets it back to 0.
        /// </summary>
        private int _selectedCameraIndex = 0;
        private int _currentFps = 0;
        private string _logo;
        private string _printPaperLogo;
        private string _subgroupLogo;
        private bool _firstPosEndOfDayCompleted = false;
        private string _randomLeftPose;
        private string _randomRightPose;
        private string _previewAnimationImagePath;
        private Visibility _previewAnimationVisibility = Visibility.Collapsed;
        /// <summary>
        /// Text shown over the live view. TakePicture, the ninth-photo handlers and ClearCache
        /// replace it with translated texts, so this starting value shows only until one of those
        /// runs.
        /// </summary>
        private string _liveViewInfoText = "Fotoğraf çek";
        private Visibility _liveViewInfoTextVisiable = Visibility.Visible;
        private string _bioPng = string.Empty;
        private bool _captureButtonEnable = true;
        /// <summary>
        /// Number of photos RandomizeSelections picks. It starts at 9 and is separate from the
        /// per-layout counts in GetThresholds that manual selection uses.
        /// </summary>
        private int _requiredPhotoCount = 9;
        private bool _isRemainTimeEnable = true;
        private int _discountAmount;
        /// <summary>
        /// Number of popups open at once, kept by PopupOpened and PopupClosed. While it is above
        /// zero the background stays blurred, and the CurrentPage setter leaves the idle timer
        /// alone.
        /// </summary>
        private int _activePopupCount = 0;
        private double _paid = 0;
        private double _remain = 0;
        private int _remainCaptureCount = 0;
        private int _cpuTemperature = 0;
        private string _remainCaptureCountText = string.Empty;
        private string _cpuModel = "-";
        /// <summary>
        /// 10 while any popup is open and 0 otherwise, as set by PopupOpened and PopupClosed.
        /// </summary>
        private int _blurRadius = 0;
        /// <summary>
        /// Shot countdown value. TakePicture sets it to 5 and lowers it once every 700 ms, so one
        /// displayed "second" lasts 0.7 s and a full countdown takes about 3.5 s.
        /// </summary>
        public int _remainCaptureTime = 0;
        /// <summary>
        /// Idle countdown. It starts at 120, but every page change, every shot and every accepted
        /// cash note set it back to 60.
        /// </summary>
        public int _remainTime = 120;
        private WriteableBitmap _liveView;
        private BitmapImage _preview;
        private BitmapImage _printQR;
        private BitmapImage _phoneQR;
        private Bitmap _previewPrintImage;
        /// <summary>
        /// This object owns these bitmaps: each property setter disposes the previous bitmap when a
        /// different one is assigned.
        /// </summary>
        private Bitmap _orginalPrintImage;
        private Bitmap _orginalPrintBiometricQRImage;
        private string _orginalPrintImagePath;
        private string _cameraLastImagePath;
        private string _orginalPrintBiometricQRImagePath;
        private Visibility _remainCaptureCountVisiable = Visibility.Visible;
        private Visibility _remainMenuCountVisiable = Visibility.Hidden;
        private Visibility _palleteVisiable = Visibility.Visible;
        private Visibility _stickerVisiable = Visibility.Visible;
        private Visibility _isBiometricPreparing = Visibility.Collapsed;
        private Visibility _bioMouseCursor1 = Visibility.Visible;
        private Visibility _bioMouseCursor2 = Visibility.Hidden;
        private Visibility _bioMouseCursor3 = Visibility.Hidden;
        private Visibility _bioContinueVisiable = Visibility.Hidden;
        /// <summary>
        /// Identifier passed to the image handlers and to AddPrintedLogAsync. For PASSPHOTO it is
        /// also drawn into the on-screen QR. GeneratePreview sets it to Guid.Empty for other
        /// layouts, and GeneratePrint replaces that with a new value.
        /// </summary>
        private Guid _orginalImageID;
        /// <summary>
        /// Path of the copy, shifted by the printer margins, that PrintImage writes and hands to
        /// the printer.
        /// </summary>
        private string _shiftedPrintImagePath;
        private Visibility _overlayVisible = Visibility.Collapsed;
        /// <summary>
        /// Mask heights over the live view. Only ShowOverLays sets them, and only for FILMARK and
        /// SELFILOVE.
        /// </summary>
        private double _overlayMaskTopHeight = 0;
        private double _overlayMaskBottomHeight = 0;
        private string _liveViewInfoTextColor = "#161617";
        private Visibility _captureTimeVisiable = Visibility.Hidden;
        private Visibility _printVisiable = Visibility.Hidden;
        private Visibility _remainTimeVisiable = Visibility.Hidden;
        private Visibility _filterVisiable = Visibility.Collapsed;
        private Visibility _captureButtonVisiable = Visibility.Collapsed;
        private Visibility _isAiProcessingVisiable = Visibility.Collapsed;
        private string _aiProcessingText = "Yapay zeka sihrini hazırlıyor...";


        #endregion

        #region Propert(y/ies)
        public static MainViewModel Instance
        {
            get { return _instance.Value; }
        }
        /// <summary>
        /// Raised once each captured photo is saved and PreviewAnimationImagePath points at it. It
        /// fires on the photo handler's own thread, before the switch to the dispatcher, so
        /// subscribers that touch UI elements have to marshal to the UI thread themselves.
        /// </summary>
        public event Action PreviewAnimationRequested;
        /// <summary>
        /// Every page change resets the idle countdown to 60 seconds and, with no popup open,
        /// disables it on the menu page and enables it elsewhere. Entering the menu page wipes
        /// the previous customer's session through ClearCache. Entering the camera page resets
        /// selections and picks a default layout decoration.
        /// </summary>
        public Page CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
                RemainTime = 60;
                // With no popup open, the idle timer follows the page as in PopupClosed: off on
                // the menu page, on elsewhere.
                if (ActivePopupCount == 0)
                    IsRemainTimeEnable = !(_currentPage is MenuPage);
                if (_currentPage is MenuPage)
                    ClearCache();
                if (_currentPage is CameraPage)
                {
                    // Selections are cleared in every menu of the device, not only the current
                    // one, so no menu keeps a choice from an earlier visit.
                    foreach (var menu in Device.Menus)
                    {
                        foreach (var pallete in menu.Pallets)
                            pallete.IsSelected = false;

                        foreach (var theme in menu.Themes)
                            theme.IsSelected = false;

                        foreach (var sticker in menu.Stickers)
                            sticker.IsSelected = false;
                    }
                    // Sorting by random keys gives a new sticker and theme order on every visit.
                    // Themes is reordered before Themes[0] is taken below, so the default theme is
                    // random too. The code expects each menu to have at least one theme or pallet;
                    // an empty list makes the indexer throw out of this setter.
                    Menu.Stickers = Menu.Stickers.OrderBy(x => _random.Next()).ToList();
                    Menu.Themes = Menu.Themes.OrderBy(x => _random.Next()).ToList();
                    ShowOverLays();
                    // FILMARK and CARIBOU_STYLE use themes only, so the pallet strip is hidden and
                    // a theme is preselected; other layouts start on their first pallet.
                    // SelectTheme and SelectPallete each clear the other kind of selection and
                    // start a background preview.
                    if (Menu.Type == MENU_TYPES.FILMARK || Menu.Type == MENU_TYPES.CARIBOU_STYLE)
                    {
                        SelectTheme(Menu.Themes[0]);
                        PalleteVisiable = Visibility.Hidden;
                    }
                    else
                    {
                        SelectPallete(Menu.Pallets[0]);
                        PalleteVisiable = Visibility.Visible;
                    }

                    // SELFILOVE is the only layout that hides sticker choice; every other type
                    // shows it again, so the value from a previous visit never carries over.
                    if (Menu.Type == MENU_TYPES.SELFILOVE)
                        StickerVisiable = Visibility.Hidden;
                    else
                        StickerVisiable = Visibility.Visible;
                }
                // The change is announced only after all the side effects above have run, so bound
                // views see the new page together with its reset selections and overlay settings.
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Device configuration: menus, camera, light, printer, poses and paper count. Many methods
        /// read it without a null check.
        /// </summary>
        public DeviceModel Device
        {
            get { return _device; }
            set
            {
                _device = value;
                OnPropertyChanged();
            }
        }
        public BarcodeModel Barcode
        {
            get { return _barcode; }
            set
            {
                _barcode = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Currently chosen menu. Its Type drives the layout rules (photo count, sticker slots,
        /// overlays, image handler method), and its TotalPrice drives payment.
        /// </summary>
        public MenuModel Menu
        {
            get { return _menu; }
            set
            {
                _menu = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Set by SelectPayment to the menu's own entry of the chosen type. NextPaymentPage reads
        /// its Type to pick the next page.
        /// </summary>
        public PaymentModel Payment
        {
            get { return _payment; }
            set
            {
                _payment = value;
                OnPropertyChanged();
            }
        }
        public CountryModel Source
        {
            get { return _source; }
            set
            {
                _source = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Together with Source and Document, this drives a three-step guide on the biometric page.
        /// BioMouseCursor1 is visible while only Source is set, BioMouseCursor2 once Destination is
        /// set, and BioMouseCursor3 with the continue button once Document is set as well.
        /// </summary>
        public CountryModel Destination
        {
            get { return _destination; }
            set
            {
                _destination = value;
                if (Source != null && Destination != null && Document != null)
                {
                    // BioPng picks a sample image from the destination's code. BIO and CA share
                    // one image, as do SCH28/SCH and NIST/IR. Any other code leaves the previous
                    // image in place.
                    switch (Destination.DecupeCode)
                    {
                        case "BIO":
                            BioPng = "/Resources/Images/General/bio-tr.png";
                            break;
                        case "SCH28":
                        case "SCH":
                            BioPng = "/Resources/Images/General/bio-sch.png";
                            break;
                        case "NIST":
                        case "IR":
                            BioPng = "/Resources/Images/General/bio-nist.png";
                            break;
                        case "CA":
                            BioPng = "/Resources/Images/General/bio-tr.png";
                            break;
                    }
                    BioContinueVisiable = Visibility.Visible;
                }
                if (Source != null && Destination != null && Document == null)
                {
                    BioMouseCursor1 = Visibility.Hidden;
                    BioMouseCursor2 = Visibility.Visible;
                }
                if (Source != null && Destination != null && Document != null)
                {
                    BioMouseCursor1 = Visibility.Hidden;
                    BioMouseCursor2 = Visibility.Hidden;
                    BioContinueVisiable = Visibility.Visible;
                }
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Mirrors the Destination setter, so the guide and sample image update whichever of the
        /// two is chosen last.
        /// </summary>
        public DocumentModel Document
        {
            get { return _document; }
            set
            {
                _document = value;
                if (Source != null && Destination != null && Document != null)
                {
                    switch (Destination.DecupeCode)
                    {
                        case "BIO":
                            BioPng = "/Resources/Images/General/bio-tr.png";
                            break;
                        case "SCH28":
                        case "SCH":
                            BioPng = "/Resources/Images/General/bio-sch.png";
                            break;
                        case "NIST":
                        case "IR":
                            BioPng = "/Resources/Images/General/bio-nist.png";
                            break;
                        case "CA":
                            BioPng = "/Resources/Images/General/bio-tr.png";
                            break;
                    }
                    BioMouseCursor1 = Visibility.Hidden;
                    BioMouseCursor2 = Visibility.Hidden;
                    BioContinueVisiable = Visibility.Visible;
                }
                // When Document is cleared while Destination is already null, as ClearCache does
                // in that order, the guide points back to its first step, provided Source is still
                // set.
                if (Source != null && Destination == null && Document == null)
                {
                    BioMouseCursor1 = Visibility.Visible;
                    BioMouseCursor2 = Visibility.Hidden;
                }
                if (Source != null && Destination != null && Document != null)
                {
                    BioMouseCursor1 = Visibility.Hidden;
                    BioMouseCursor2 = Visibility.Hidden;
                    BioContinueVisiable = Visibility.Visible;
                }
                OnPropertyChanged();
            }
        }
        public bool PosPaymentSuccess
        {
            get { return _posPaymentSuccess; }
            set
            {
                _posPaymentSuccess = value;
                OnPropertyChanged();
            }
        }
        public int SelectedCameraIndex
        {
            get { return _selectedCameraIndex; }
            set
            {
                _selectedCameraIndex = value;
                OnPropertyChanged();
            }
        }
        public int CurrentFps
        {
            get { return _currentFps; }
            set
            {
                _currentFps = value;
                OnPropertyChanged();
            }
        }
        public string Logo
        {
            get { return _logo; }
            set
            {
                _logo = value;
                OnPropertyChanged();
            }
        }
        public string PrintPaperLogo
        {
            get { return _printPaperLogo; }
            set
            {
                _printPaperLogo = value;
                OnPropertyChanged();
            }
        }
        public string SubGroupLogo
        {
            get { return _subgroupLogo; }
            set
            {
                _subgroupLogo = value;
                OnPropertyChanged();
            }
        }
        public bool FirstPosEndOfDayCompleted
        {
            get { return _firstPosEndOfDayCompleted; }
            set
            {
                _firstPosEndOfDayCompleted = value;
                OnPropertyChanged();
            }
        }
        public string RandomLeftPose
        {
            get { return _randomLeftPose; }
            set { _randomLeftPose = value; OnPropertyChanged(); }
        }
        public string RandomRightPose
        {
            get { return _randomRightPose; }
            set { _randomRightPose = value; OnPropertyChanged(); }
        }
        public string PreviewAnimationImagePath
        {
            get => _previewAnimationImagePath;
            set
            {
                _previewAnimationImagePath = value;
                OnPropertyChanged();
            }
        }
        public Visibility PreviewAnimationVisibility
        {
            get => _previewAnimationVisibility;
            set
            {
                _previewAnimationVisibility = value;
                OnPropertyChanged();
            }
        }
        public string LiveViewInfoText
        {
            get => _liveViewInfoText;
            set
            {
                _liveViewInfoText = value;
                OnPropertyChanged();
            }
        }
        public Visibility LiveViewInfoTextVisiable
        {
            get => _liveViewInfoTextVisiable;
            set
            {
                _liveViewInfoTextVisiable = value;
                OnPropertyChanged();
            }
        }
        public string BioPng
        {
            get => _bioPng;
            set
            {
                _bioPng = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Also drives CaptureButtonVisiable. Disabling uses Hidden rather than Collapsed, so the
        /// button's layout space is kept while it is gone.
        /// </summary>
        public bool CaptureButtonEnable
        {
            get => _captureButtonEnable;
            set
            {
                _captureButtonEnable = value;
                if (_captureButtonEnable)
                    CaptureButtonVisiable = Visibility.Visible;
                else
                    CaptureButtonVisiable = Visibility.Hidden;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Photos of the current run, in arrival order. Each item carries its own IsSelected and
        /// SlotIndex for the print layout. Views bind to this collection, so items are added on the
        /// UI dispatcher.
        /// </summary>
        public ObservableCollection<CapturedModel> Captureds { get; set; } = new ObservableCollection<CapturedModel>();
        /// <summary>
        /// Filter thumbnails built from the last photo once the ninth one arrives. One item is
        /// marked selected when they are built, and SelectFilter keeps it to a single selection.
        /// </summary>
        public ObservableCollection<FilterModel> FilterCaptureds { get; set; } = new ObservableCollection<FilterModel>();
        public int RequiredPhotoCount
        {
            get => _requiredPhotoCount;
            set
            {
                _requiredPhotoCount = value;
                OnPropertyChanged();
            }
        }
        public bool IsMenuPaused { get; set; } = false;
        public bool IsPopupOpen { get; set; } = false;
        public bool IsMenuAnimating { get; set; } = false;
        /// <summary>
        /// Also drives RemainTimeVisiable, so the countdown is hidden whenever the idle timer is
        /// disabled.
        /// </summary>
        public bool IsRemainTimeEnable
        {
            get => _isRemainTimeEnable;
            set
            {
                _isRemainTimeEnable = value;
                if (_isRemainTimeEnable)
                    RemainTimeVisiable = Visibility.Visible;
                else
                    RemainTimeVisiable = Visibility.Hidden;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Kept by PopupOpened and PopupClosed. PopupClosed clamps it at zero.
        /// </summary>
        public int ActivePopupCount
        {
            get => _activePopupCount;
            set
            {
                _activePopupCount = value;
                OnPropertyChanged();
            }
        }
        public double Paid
        {
            get => _paid;
            set
            {
                _paid = value;
                OnPropertyChanged();
            }
        }
        public int DiscountAmount
        {
            get => _discountAmount;
            set
            {
                _discountAmount = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Amount still owed. NextPaymentPage starts it at TotalPrice minus DiscountAmount, and
        /// OnStacked recomputes it after each note and clamps it at zero.
        /// </summary>
        public double Remain
        {
            get => _remain;
            set
            {
                _remain = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Columns for the photo grid: 0 or 1 photo gives 1, 2 gives 2, 3 gives 3, 4 gives 2 (a 2×2
        /// grid) and 5 or more give 3, so 9 photos form a 3×3 grid. The property has no setter; the
        /// constructor raises its change notice whenever Captureds changes.
        /// </summary>
        public int CapturedColumnCount
        {
            get
            {
                int count = Captureds?.Count ?? 0;
                return count <= 1 ? 1 : (count <= 3 ? count : (count <= 4 ? 2 : 3));
            }
        }
        /// <summary>
        /// Counts the photos received in this run. The text shows it out of 9, or out of 1 for
        /// PASSPHOTO; for example 4 becomes "4/9".
        /// </summary>
        public int RemainCaptureCount
        {
            get => _remainCaptureCount;
            set
            {
                _remainCaptureCount = value;
                RemainCaptureCountText = _remainCaptureCount.ToString() + "/9";

                if (Menu != null && Menu.Type == MENU_TYPES.PASSPHOTO)
                    RemainCaptureCountText = _remainCaptureCount.ToString() + "/1";

                // The counter hides at 9 whatever the layout, so on PASSPHOTO it stays visible and
                // reads "1/1".
                if (_remainCaptureCount >= 9)
                    RemainCaptureCountVisiable = Visibility.Collapsed;
                else
                    RemainCaptureCountVisiable = Visibility.Visible;
                OnPropertyChanged();
            }
        }
        public int CPUTemperature
        {
            get => _cpuTemperature;
            set
            {
                _cpuTemperature = value;
                OnPropertyChanged();
            }
        }
        public string RemainCaptureCountText
        {
            get => _remainCaptureCountText;
            set
            {
                _remainCaptureCountText = value;
                OnPropertyChanged();
            }
        }
        public string CPUModel
        {
            get => _cpuModel;
            set
            {
                _cpuModel = value;
                OnPropertyChanged();
            }
        }
        public int BlurRadius
        {
            get => _blurRadius;
            set
            {
                _blurRadius = value;
                OnPropertyChanged();
            }
        }
        public int RemainCaptureTime
        {
            get => _remainCaptureTime;
            set
            {
                _remainCaptureTime = value;
                OnPropertyChanged();
            }
        }
        public int RemainTime
        {
            get => _remainTime;
            set
            {
                _remainTime = value;
                OnPropertyChanged();
            }
        }
        public WriteableBitmap LiveView
        {
            get => _liveView;
            set
            {
                _liveView = value;
                OnPropertyChanged();
            }
        }
        public BitmapImage Preview
        {
            get => _preview;
            set
            {
                _preview = value;
                OnPropertyChanged();
            }
        }
        public BitmapImage PrintQR
        {
            get => _printQR;
            set
            {
                _printQR = value;
                OnPropertyChanged();
            }
        }
        public BitmapImage PhoneQR
        {
            get => _phoneQR;
            set
            {
                _phoneQR = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Assigning a different bitmap disposes the one held before, so any other reference to the
        /// old bitmap becomes unusable. Callers therefore hand in their own copy, as
        /// GeneratePreview does with new Bitmap(result.Image). Assigning the same instance again
        /// does nothing.
        /// </summary>
        public Bitmap PreviewPrintImage
        {
            get => _previewPrintImage;
            set
            {
                if (_previewPrintImage != value)
                {
                    _previewPrintImage?.Dispose();
                    _previewPrintImage = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Same ownership rule as PreviewPrintImage. PrintImage saves this bitmap to
        /// OrginalPrintImagePath and draws it onto the margin canvas.
        /// </summary>
        public Bitmap OrginalPrintImage
        {
            get => _orginalPrintImage;
            set
            {
                if (_orginalPrintImage != value)
                {
                    _orginalPrintImage?.Dispose();
                    _orginalPrintImage = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Null may be assigned and still disposes the previous QR bitmap. PrintImage saves this
        /// bitmap only when it is set.
        /// </summary>
        public Bitmap OrginalPrintBiometricQRImage
        {
            get => _orginalPrintBiometricQRImage;
            set
            {
                if(_orginalPrintBiometricQRImage != value)
                {
                    _orginalPrintBiometricQRImage?.Dispose();
                    _orginalPrintBiometricQRImage = value;
                    OnPropertyChanged();
                }
            }
        }

        public string OrginalPrintImagePath
        {
            get => _orginalPrintImagePath;
            set
            {
                _orginalPrintImagePath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Path of the device-named copy of the latest shot, which every new shot overwrites. The
        /// path never changes, so the change notice fires only on the first shot after ClearCache
        /// sets it to null. UploadImageAsync sends this file along with the print.
        /// </summary>
        public string CameraLastImagePath
        {
            get => _cameraLastImagePath;
            set
            {
                if (_cameraLastImagePath != value)
                {
                    _cameraLastImagePath = value;
                    OnPropertyChanged();
                }
            }
        }

        public string OrginalPrintBiometricQRImagePath
        {
            get => _orginalPrintBiometricQRImagePath;
            set
            {
                _orginalPrintBiometricQRImagePath = value;
                OnPropertyChanged();
            }
        }
        public Visibility IsBiometricPreparing
        {
            get => this._isBiometricPreparing;
            set
            {
                this._isBiometricPreparing = value;
                this.OnPropertyChanged("IsBiometricPreparing");
            }
        }
        public Guid OrginalImageID
        {
            get => _orginalImageID;
            set
            {
                _orginalImageID = value;
                OnPropertyChanged();
            }
        }
        public string ShiftedPrintImagePath
        {
            get => _shiftedPrintImagePath;
            set
            {
                _shiftedPrintImagePath = value; OnPropertyChanged();
            }
        }
        public Visibility RemainCaptureCountVisiable
        {
            get => _remainCaptureCountVisiable;
            set
            {
                _remainCaptureCountVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility RemainMenuCountVisiable
        {
            get => _remainMenuCountVisiable;
            set
            {
                _remainMenuCountVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility PalleteVisiable
        {
            get => _palleteVisiable;
            set
            {
                _palleteVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility StickerVisiable
        {
            get => _stickerVisiable;
            set
            {
                _stickerVisiable = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// BioMouseCursor3 follows this value: Visible together with it and Hidden for any other
        /// value, so the third pointer appears only with the continue button.
        /// </summary>
        public Visibility BioContinueVisiable
        {
            get => _bioContinueVisiable;
            set
            {
                _bioContinueVisiable = value;
                if (_bioContinueVisiable == Visibility.Visible)
                    BioMouseCursor3 = Visibility.Visible;
                else
                    BioMouseCursor3 = Visibility.Hidden;
                OnPropertyChanged();
            }
        }
        public Visibility BioMouseCursor1
        {
            get => _bioMouseCursor1;
            set
            {
                _bioMouseCursor1 = value;
                OnPropertyChanged();
            }
        }
        public Visibility BioMouseCursor2
        {
            get => _bioMouseCursor2;
            set
            {
                _bioMouseCursor2 = value;
                OnPropertyChanged();
            }
        }
        public Visibility BioMouseCursor3
        {
            get => _bioMouseCursor3;
            set
            {
                _bioMouseCursor3 = value;
                OnPropertyChanged();
            }
        }
        public Visibility OverlayVisible
        {
            get => _overlayVisible;
            set
            {
                _overlayVisible = value;
                OnPropertyChanged();
            }
        }
        public double OverlayMaskTopHeight
        {
            get => _overlayMaskTopHeight;
            set
            {
                _overlayMaskTopHeight = value;
                OnPropertyChanged();
            }
        }
        public double OverlayMaskBottomHeight
        {
            get => _overlayMaskBottomHeight;
            set
            {
                _overlayMaskBottomHeight = value;
                OnPropertyChanged();
            }
        }
        public string LiveViewInfoTextColor
        {
            get => _liveViewInfoTextColor;
            set
            {
                _liveViewInfoTextColor = value;
                OnPropertyChanged();
            }
        }
        public Visibility CaptureTimeVisiable
        {
            get => _captureTimeVisiable;
            set
            {
                _captureTimeVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility PrintVisiable
        {
            get => _printVisiable;
            set
            {
                _printVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility RemainTimeVisiable
        {
            get => _remainTimeVisiable;
            set
            {
                _remainTimeVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility FilterVisiable
        {
            get => _filterVisiable;
            set
            {
                _filterVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility CaptureButtonVisiable
        {
            get => _captureButtonVisiable;
            set
            {
                _captureButtonVisiable = value;
                OnPropertyChanged();
            }
        }
        public Visibility IsAiProcessingVisiable
        {
            get { return _isAiProcessingVisiable; }
            set { _isAiProcessingVisiable = value; OnPropertyChanged(); }
        }
        public string AiProcessingText
        {
            get { return _aiProcessingText; }
            set { _aiProcessingText = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Set to true once payment completes and the camera page has been opened, by both
        /// OnStacked and PaymentHandler.
        /// </summary>
        public bool IsFlowCompleted { get; set; } = false;
        #endregion

        #region Command
        public ICommand SelectCapturedCommand { get; set; }
        public ICommand PreviousBiometricPageCommand { get; set; }
        public ICommand PreviousPaymentPageCommand { get; set; }
        public ICommand PreviousCashPageCommand { get; set; }
        public ICommand PreviousPosPageCommand { get; set; }
        public ICommand NextCameraPageCommand { get; set; }
        public ICommand NextPaymentPageCommand { get; set; }
        public ICommand SelectLanguageCommand { get; set; }
        public ICommand SelectPaymentCommand { get; set; }
        public ICommand OpenSourcePopupCommand { get; set; }
        public ICommand OpenDestinationPopupCommand { get; set; }
        public ICommand OpenDocumentPopupCommand { get; set; }
        public ICommand SelectPalleteCommand { get; set; }
        public ICommand SelectThemeCommand { get; set; }
        public ICommand SelectStickerCommand { get; set; }
        public ICommand SelectFilterCommand { get; set; }
        public ICommand TakePictureCommand { get; set; }
        public ICommand OpenCapturedPopupCommand { get; set; }
        public ICommand RandomizeSelectionsCommand { get; set; }
        /// <summary>
        /// Commands pass their argument through as-casts, so an argument of the wrong type arrives
        /// as null. SelectPayment, SelectLanguage and SelectFilter ignore null. SelectCaptured,
        /// SelectPallete, SelectTheme and SelectSticker throw on it inside their own try blocks,
        /// and the exception is only logged.
        /// </summary>
        public MainViewModel()
        {
            this.PreviousBiometricPageCommand = new RelayCommand((param) => this.PreviousBiometricPage());
            this.PreviousPaymentPageCommand = new RelayCommand((param) => this.PreviousPaymentPage());
            this.PreviousCashPageCommand = new RelayCommand((param) => this.PreviousCashPage());
            this.PreviousPosPageCommand = new RelayCommand((param) => this.PreviousPosPage());
            this.NextCameraPageCommand = new RelayCommand((param) => this.NextCameraPage());
            this.NextPaymentPageCommand = new RelayCommand((param) => this.NextPaymentPage());
            this.SelectPaymentCommand = new RelayCommand((param) => this.SelectPayment(param as PaymentModel));
            this.SelectLanguageCommand = new RelayCommand((param) => this.SelectLanguage(param as LanguageModel));
            this.SelectCapturedCommand = new RelayCommand((param) => this.SelectCaptured(param as CapturedModel));
            this.OpenSourcePopupCommand = new RelayCommand((param) => OpenSourcePopup());
            this.OpenDestinationPopupCommand = new RelayCommand((param) => OpenDestinationPopup());
            this.OpenDocumentPopupCommand = new RelayCommand((param) => OpenDocumentPopup());
            this.SelectPalleteCommand = new RelayCommand((param) => this.SelectPallete(param as PalleteModel));
            this.SelectThemeCommand = new RelayCommand((param) => this.SelectTheme(param as ThemeModel));
            this.SelectStickerCommand = new RelayCommand((param) => this.SelectSticker(param as StickerModel));
            this.SelectFilterCommand = new RelayCommand((param) => this.SelectFilter(param as FilterModel));
            this.TakePictureCommand = new RelayCommand((param) => this.TakePicture());
            this.OpenCapturedPopupCommand = new RelayCommand((param) => this.OpenCapturedPopup());
            this.RandomizeSelectionsCommand = new RelayCommand((param) => this.RandomizeSelections());
            // CapturedColumnCount is computed from Captureds, so its change notice has to be
            // raised by hand on every add, remove and clear.
            this.Captureds.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(this.CapturedColumnCount));
            };
        }
        [LogAspect]
        private void PreviousBiometricPage()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // Entering MenuPage runs ClearCache through the CurrentPage setter, so going back
                // discards all biometric choices.
                this.CurrentPage = new SelfUI.View.MenuPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PreviousBiometricPage)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private void PreviousPaymentPage()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                this.CurrentPage = new SelfUI.View.MenuPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PreviousPaymentPage)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private void PreviousCashPage()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new CancelPaymentPopup(PAYMENT_TYPES.CASH);
                // ShowDialog returns bool?, and the cast throws when the result is null; the catch
                // only logs that, and the page stays. Navigation to the menu happens only when the
                // dialog result is true.
                if ((bool)popup.ShowDialog())
                    this.CurrentPage = new SelfUI.View.MenuPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PreviousCashPage)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        public void PreviousPosPage()
        {
            try
            {
                // Only HUGIN terminals ask for confirmation before leaving the card page. Other
                // POS types go straight back to the menu.
                if (this.Device.PosType == POS_TYPES.HUGIN)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    var popup = new CancelPaymentPopup(PAYMENT_TYPES.POS);
                    if ((bool)popup.ShowDialog())
                        this.CurrentPage = new MenuPage();
                }
                else
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    this.CurrentPage = new SelfUI.View.MenuPage();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PreviousPosPage)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Starts the chosen payment: it resets Paid and Remain, then opens the page for the
        /// payment type. It is async void, so the internet check runs without blocking the UI
        /// thread, and the code after the await resumes on the UI context. Exceptions are still
        /// caught by this method's try block.
        /// </summary>
        [LogAspect]
        private async void NextPaymentPage()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                this.Paid = 0;
                // For example, TotalPrice 150 with DiscountAmount 30 starts Remain at 120 and Paid
                // at 0.
                this.Remain = this.Menu.TotalPrice - this.DiscountAmount;
                bool isOnline = false;

                PAYMENT_TYPES paymentType = this.Payment.Type;

                switch (paymentType)
                {
                    case PAYMENT_TYPES.CASH:
                        this.CurrentPage = new CashPage();
                        break;

                    case PAYMENT_TYPES.POS:
                        // A card payment opens its page only when the check reports a connection.
                        // When offline, the customer stays on the current page, and this method
                        // shows no message.
                        isOnline = await ApiHandler.CheckInternetAsync();
                        
                        if (isOnline)
                        {
                            // The card page depends on the terminal type. Types other than HUGIN
                            // and PAVO leave the page unchanged.
                            if (this.Device.PosType == POS_TYPES.HUGIN)
                                this.CurrentPage = new PosPage();
                            else if (this.Device.PosType == POS_TYPES.PAVO)
                                this.CurrentPage = new PavoPage();
                        }
                        break;

                    // These payment types lead to no navigation in this method.
                    case PAYMENT_TYPES.FLASK:
                    case PAYMENT_TYPES.IRAQ:

                        break;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(NextPaymentPage)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Goes to MenuPage, which through the CurrentPage setter clears the whole session.
        /// PrintImage calls it once a print is queued and its popup has closed.
        /// </summary>
        [LogAspect]
        public void NextCameraPage()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                this.CurrentPage = new MenuPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(NextCameraPage)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private void SelectPayment(PaymentModel selectedPayment)
        {
            try
            {
                if (selectedPayment != null)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    // The menu's own payment entry of the same type is used, not the object passed
                    // in. If there is no match, Payment becomes null, and NextPaymentPage's read
                    // of Payment.Type throws; that exception is caught and logged there.
                    this.Payment = Menu.Payments.FirstOrDefault(f => f.Type == selectedPayment.Type);
                    this.NextPaymentPage();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectPayment)}: {ex.Message}", false);
            }

        }
        [LogAspect]
        public void SelectLanguage(LanguageModel selectLanguage)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                if (selectLanguage != null)
                    LanguageViewModel.Instance.CurrentLanguage = selectLanguage.LanguageCode;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectLanguage)}: {ex.Message}", false);
            }

        }
        /// <summary>
        /// Returns the lowest slot in 0..slotCount-1 that no selected photo holds, or null when all
        /// are taken. For example, slotCount 4 with selected photos in slots 0 and 2 returns 1, so
        /// a gap left by a deselected photo is refilled before later slots.
        /// </summary>
        [LogAspect]
        private int? FindFirstEmptySlot(int slotCount)
        {
            var usedSlots = new HashSet<int>(Captureds.Where(c => c.IsSelected && c.SlotIndex.HasValue).Select(c => c.SlotIndex.Value));

            for (int i = 0; i < slotCount; i++)
            {
                if (!usedSlots.Contains(i))
                    return i;
            }

            return null;
        }
        /// <summary>
        /// Toggles one photo in or out of the print layout, keeping the number selected at most the
        /// layout's count from GetThresholds and giving each selected photo a stable slot.
        /// </summary>
        [LogAspect]
        private void SelectCaptured(SelfUI.Models.CapturedModel selectCaptured)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                // Photos are matched by file path, so the command argument may be a different
                // object for the same file.
                var selected = Captureds.FirstOrDefault(f => f.Path == selectCaptured.Path);
                if (selected != null)
                {
                    // Layouts missing from GetThresholds allow 6 photos.
                    var thresholds = this.GetThresholds();
                    if (!thresholds.TryGetValue(Menu.Type, out var threshold))
                        threshold = 6;

                    var selectedCount = Captureds.Count(f => f.IsSelected);

                    // Clicking a selected photo frees its slot while the other photos keep theirs,
                    // which leaves a gap for FindFirstEmptySlot to fill on the next pick.
                    if (selected.IsSelected)
                    {
                        selected.SlotIndex = null;
                        selected.IsSelected = false;
                    }
                    else
                    {
                        // A pick beyond the layout's count is ignored without a message, for
                        // example a fifth photo on SELFIBOOM, which takes 4.
                        if (selectedCount >= threshold)
                            return;

                        int? slot = FindFirstEmptySlot(threshold);
                        if (!slot.HasValue)
                            return;

                        selected.IsSelected = true;
                        selected.IsPreview = false;
                        selected.SlotIndex = slot.Value;
                    }

                    selectedCount = Captureds.Count(f => f.IsSelected);
                    // Print is offered only when exactly the layout's count is selected. Removing
                    // one photo hides it again.
                    this.PrintVisiable = (selectedCount == threshold) ? Visibility.Visible : Visibility.Hidden;

                    // The preview renders on a worker thread so the tap returns at once.
                    // GeneratePreview reads Captureds and the selections when it runs.
                    Task.Run(() => { this.GeneratePreview(false); });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectCaptured)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// The popup is modal, so this returns only after it closes.
        /// </summary>
        [LogAspect]
        private void OpenSourcePopup()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new BiometricSourcePopup();
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(OpenSourcePopup)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private void OpenDestinationPopup()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new BiometricDestinationPopup();
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(OpenDestinationPopup)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private void OpenDocumentPopup()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new BiometricDocumentPopup();
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(OpenDocumentPopup)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Handles each accepted cash note of the given value. It records the note in the local
        /// database in the background, adds it to Paid, and recomputes Remain from the total
        /// instead of subtracting from Remain. For example, TotalPrice 100 with DiscountAmount 10
        /// and two notes of 50 gives Remain 40, then -10, which is clamped to 0 and completes the
        /// payment.
        /// </summary>
        [LogAspect]
        public void OnStacked(object sender, double value)
        {
            try
            {
                var discounted = false;
                if (DiscountAmount > 0)
                    discounted = true;
                // Convert.ToInt32 rounds the note value to the nearest integer for the database
                // record, while Paid keeps the exact double.
                Task.Run(() =>
                {
                    LocalDBHandler.AddCash(Device.Id, Menu, Convert.ToInt32(value), false, discounted);
                });
                this.Paid += value;
                this.Remain = Menu.TotalPrice - this.Paid - DiscountAmount;
                // Each note restarts the idle countdown.
                this.RemainTime = 60;

                if (this.Remain <= 0)
                    this.Remain = 0;

                if (this.Remain <= 0)
                {
                    // Page changes and popups have to run on the UI thread, hence the dispatcher.
                    // Invoke with an async lambda returns once the lambda reaches its first await.
                    // Without an active barcode there is no await, and the caller stays blocked
                    // until the modal popup closes and the camera page is set.
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        var successPopup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess, "", 5);
                        successPopup.ShowDialog();
                        // An active barcode is marked as used online and then logged locally, both
                        // before the camera page opens.
                        if(Barcode != null && Barcode.IsActive == 1)
                        {
                            await ApiHandler.UseBarcodeAsync(Barcode.Id,Device.Id);
                            await Task.Run(() => LocalDBHandler.AddBarcode(Device.Id, Menu.Name, Barcode.Barcode, "JALRAFEN"));
                        }
                        // PASSPHOTO goes to the biometric camera page. Other layouts go to the
                        // camera page and render an initial preview before any photo exists.
                        if (Menu.Type == MENU_TYPES.PASSPHOTO)
                            CurrentPage = new BiometricCameraPage();
                        else
                        {
                            CurrentPage = new CameraPage();
                            GeneratePreview(false);
                        }
                        IsFlowCompleted = true;
                    });
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"OnStacked Error: { ex.Message }", false);
            }
        }
        [LogAspect]
        public void Connected(object sender, EventArgs e)
        {
            try
            {
                Manager.HuginHandlers.HuginHandler.IsConnected = true;
                // The first connection in the process's lifetime triggers one end-of-day run. The
                // flag is set before the call, so a later Connected event does not start a second
                // one. Thread.Sleep blocks the raising thread for 250 ms before the call.
                if (!this.FirstPosEndOfDayCompleted)
                {
                    this.FirstPosEndOfDayCompleted = true;
                    Thread.Sleep(250);
                    Manager.HuginHandlers.HuginHandler.EndOfDay();
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString(), false);
            }
        }
        [LogAspect]
        public void EndOfDayCompleted(object sender, EventArgs e)
        {
            try
            {
                // After end of day the terminal connection is closed again, following a 250 ms
                // pause on the raising thread.
                Thread.Sleep(250);
                HuginHandler.Disconnect();
                LogHandler.Log("End of day complated", false);
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString(), false);
            }
        }
        [LogAspect]
        public void ExceptionHandler(object sender, ExceptionModel e)
        {
            LogHandler.Log($"Pos Exception occurred: {e.Exception}", false);
        }
        /// <summary>
        /// Handles a HUGIN card result. On success it records the transaction in the background,
        /// sets PosPaymentSuccess, and then goes through the same completion steps as OnStacked. On
        /// failure it shows the abort popup and returns to the menu only if the card page is still
        /// shown.
        /// </summary>
        [LogAspect]
        public void PaymentHandler(object sender, HuginPaymentResult e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    var discounted = false;
                    if (DiscountAmount > 0)
                        discounted = true;
                    Task.Run(() =>
                    {
                        // The amount recorded is Menu.TotalPrice, not TotalPrice minus
                        // DiscountAmount. The discount appears only through the discounted flag.
                        LocalDBHandler.AddCreditCard(Device.Id, Menu, Menu.TotalPrice, e.Card, e.TerminalId, e.BatchNo, e.AuthorizationCode, e.Date, e.Time, e.ReferanceNo, e.MerchantId, e.AcquirerId, e.PaymentType, -1, "None", false, discounted);
                    });
                    this.PosPaymentSuccess = true;
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        var posPopup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess, "", 5);
                        posPopup.ShowDialog();
                        if (Barcode != null && Barcode.IsActive == 1)
                        {
                            await ApiHandler.UseBarcodeAsync(Barcode.Id, Device.Id);
                            await Task.Run(() => LocalDBHandler.AddBarcode(Device.Id, Menu.Name, Barcode.Barcode, "JALRAFEN"));
                        }
                        if (Menu.Type == MENU_TYPES.PASSPHOTO)
                            CurrentPage = new BiometricCameraPage();
                        else
                        {
                            CurrentPage = new CameraPage();
                            GeneratePreview(false);
                        }
                        IsFlowCompleted = true;
                    });
                }
                else
                {
                    this.PosPaymentSuccess = false;
                    // A failed result that arrives after the customer has left PosPage only clears
                    // the flag; no popup is shown.
                    if (this.CurrentPage is PosPage)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var popup = new NotificationPopup(NOTIFICATION_TYPES.PaymentAbort, "", 5);
                            popup.ShowDialog();
                            this.CurrentPage = new SelfUI.View.MenuPage();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised here, including one from the dispatched block before its
                // first await, leaves PosPaymentSuccess false.
                this.PosPaymentSuccess = false;
                LogHandler.Log(ex.ToString(), false);
            }
        }
        /// <summary>
        /// First resets the overlay to hidden with the default info-text color. Only FILMARK and
        /// SELFILOVE then turn on the live-view masks and switch the text to white; every other
        /// type keeps the reset state. For example, SELFILOVE sets the top and bottom mask heights
        /// to 90 and 190.
        /// </summary>
        [LogAspect]
        private void ShowOverLays()
        {
            try
            {
                this.OverlayVisible = Visibility.Collapsed;
                this.LiveViewInfoTextColor = "#161617";
                switch (Menu.Type)
                {
                    case MENU_TYPES.SELFIBOOM:
                        break;
                    case MENU_TYPES.SELFILOOP:
                        break;
                    case MENU_TYPES.SELFIWAVE:
                        break;
                    case MENU_TYPES.SELFIPRIME:
                        break;
                    case MENU_TYPES.SELFIMIX:
                        break;
                    case MENU_TYPES.SELFICUTE:
                        break;
                    case MENU_TYPES.SELFIROLL:
                        break;
                    case MENU_TYPES.SELFI4CUT:
                        break;
                    case MENU_TYPES.SELFICARD:
                        break;
                    case MENU_TYPES.FILMARK:
                        this.OverlayMaskTopHeight = 130;
                        this.OverlayMaskBottomHeight = 130;
                        this.OverlayVisible = Visibility.Visible;
                        this.LiveViewInfoTextColor = "#FFFFFF";
                        break;
                    case MENU_TYPES.SELFIRETRO:
                        break;
                    case MENU_TYPES.VINTAGE:
                        break;
                    case MENU_TYPES.SELFILOVE:
                        this.OverlayMaskTopHeight = 90;
                        this.OverlayMaskBottomHeight = 190;
                        this.OverlayVisible = Visibility.Visible;
                        this.LiveViewInfoTextColor = "#FFFFFF";
                        break;
                    case MENU_TYPES.PASSPHOTO:
                        break;
                    case MENU_TYPES.CARIBOU_STYLE:
                        break;
                    case MENU_TYPES.SELFIDREAM:
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(ShowOverLays)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Pallets and themes exclude each other: choosing a pallet first clears every theme and
        /// pallet of the menu. The pallet is looked up by its Background value, so two pallets with
        /// the same background resolve to the first one. With no match, everything stays cleared
        /// and no preview starts.
        /// </summary>
        [LogAspect]
        private void SelectPallete(PalleteModel selectedPalette)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                foreach (var theme in Menu.Themes)
                    theme.IsSelected = false;

                foreach (var pallete in Menu.Pallets)
                    pallete.IsSelected = false;

                var selected = Menu.Pallets.FirstOrDefault(f => f.Background == selectedPalette.Background);

                if (selected != null)
                {
                    selected.IsSelected = true;
                    Task.Run(() => { this.GeneratePreview(false); });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectPallete)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Themes are looked up by their Preview value. Unlike SelectPallete, this method
        /// regenerates the preview even when nothing matched, so a miss renders with no pallet or
        /// theme selected.
        /// </summary>
        [LogAspect]
        private void SelectTheme(ThemeModel selectedTheme)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                foreach (var pallete in Menu.Pallets)
                    pallete.IsSelected = false;

                foreach (var theme in Menu.Themes)
                    theme.IsSelected = false;

                var selected = Menu.Themes.FirstOrDefault(f => f.Preview == selectedTheme.Preview);

                if (selected != null)
                    selected.IsSelected = true;

                Task.Run(() => { this.GeneratePreview(false); });

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectTheme)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Uses the same slot scheme as SelectCaptured, with the limit from GetStickerSlotCount and
        /// slots kept on the menu's stickers, which are matched by their Sticker value. For
        /// example, on SELFICARD (2 slots) with stickers in slots 0 and 1 a third tap is ignored,
        /// and after slot 0 is freed the next pick takes slot 0. PrintVisiable is not touched here.
        /// </summary>
        [LogAspect]
        private void SelectSticker(StickerModel selectedSticker)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                var selected = Menu.Stickers.FirstOrDefault(f => f.Sticker == selectedSticker.Sticker);
                if (selected == null) return;

                var slotCount = GetStickerSlotCount(Menu.Type);
                var selectedCount = Menu.Stickers.Count(s => s.IsSelected);

                if (selected.IsSelected)
                {
                    selected.SlotIndex = null;
                    selected.IsSelected = false;
                }
                else
                {
                    if (selectedCount >= slotCount) return;

                    var slot = FindFirstEmptyStickerSlot(slotCount);
                    if (!slot.HasValue) return;

                    selected.IsSelected = true;
                    selected.SlotIndex = slot.Value;
                }

                Task.Run(() => GeneratePreview(false));
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectSticker)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        private int GetStickerSlotCount(MENU_TYPES type)
        {
            // Sticker slots per layout. Most values match GetThresholds. SELFIDREAM gets 3 here
            // against 1 photo there, and unlisted types, PASSPHOTO included, default to 3.
            return type switch
            {
                MENU_TYPES.SELFICARD => 2,
                MENU_TYPES.SELFIBOOM
                or MENU_TYPES.SELFIPRIME
                or MENU_TYPES.SELFI4CUT
                or MENU_TYPES.VINTAGE
                or MENU_TYPES.SELFILOVE => 4,

                MENU_TYPES.CARIBOU_STYLE => 2,

                MENU_TYPES.FILMARK
                or MENU_TYPES.SELFILOOP
                or MENU_TYPES.SELFIWAVE
                or MENU_TYPES.SELFIROLL
                or MENU_TYPES.SELFIRETRO
                or MENU_TYPES.SELFIDREAM => 3,

                MENU_TYPES.SELFIMIX => 9,

                // Selfi Cute 5 li
                MENU_TYPES.SELFICUTE => 5,

                _ => 3
            };
        }

        /// <summary>
        /// Same search as FindFirstEmptySlot, over the selected stickers of the current menu.
        /// </summary>
        [LogAspect]
        private int? FindFirstEmptyStickerSlot(int slotCount)
        {
            var usedSlots = new HashSet<int>(Menu.Stickers.Where(s => s.IsSelected && s.SlotIndex.HasValue).Select(s => s.SlotIndex.Value));

            for (int i = 0; i < slotCount; i++)
            {
                if (!usedSlots.Contains(i))
                    return i;
            }

            return null;
        }

        /// <summary>
        /// The FilterModel passed in is marked directly instead of being looked up, so it has to be
        /// an item of FilterCaptureds for the preview to see it. GeneratePreview takes the first
        /// selected filter and falls back to NORMAL when none is selected.
        /// </summary>
        [LogAspect]
        private void SelectFilter(FilterModel selectedFilter)
        {
            try
            {
                if (selectedFilter != null)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    foreach (var filter in this.FilterCaptureds)
                        filter.IsSelected = false;

                    selectedFilter.IsSelected = true;
                    Task.Run(() => { this.GeneratePreview(false); });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(SelectFilter)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Connects the configured camera, subscribes this object's frame and photo handlers, waits
        /// 250 ms on the calling thread, turns the lights on and starts live view. It returns false
        /// when the connection fails, when an exception is caught, or when the camera type is
        /// neither CANON nor LOGITECH.
        /// </summary>
        [LogAspect]
        public bool OpenSession()
        {
            try
            {
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                {
                    var result = CanonCameraHandler.Instance.Connect();
                    if (!result.Success)
                    {
                        LogHandler.Log($"Canon kamera bulunamadı: {result.Message}", true);
                        return false;
                    }
                    // CloseSession removes these subscriptions. It has to run before the next
                    // OpenSession, because each extra subscription would deliver every photo to
                    // the handler once more.
                    CanonCameraHandler.Instance.MainCamera.DownloadReady += MainCamera_DownloadReady;
                    CanonCameraHandler.Instance.MainCamera.LiveViewUpdated += MainCamera_LiveViewUpdated;
                    CanonCameraHandler.Instance.MainCamera.StateChanged += MainCamera_StateChanged;
                    Task.Delay(250).Wait();
                    this.OpenLight();
                    // Besides starting the stream, StartLiveView enables the capture button and
                    // draws the first poses.
                    this.StartLiveView();
                    return true;
                }
                else if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    // forcePortrait ends up true for every layout except SELFIDREAM, PASSPHOTO and
                    // SELFI4CUT, and false when no menu is set.
                    bool forcePortrait = false;
                    if(Menu != null)
                    {
                        if ((Menu.Type != MENU_TYPES.SELFIDREAM && Menu.Type != MENU_TYPES.PASSPHOTO &&
                            Menu.Type != MENU_TYPES.SELFI4CUT) || Menu.Type == MENU_TYPES.SELFICUTE)
                            forcePortrait = true;
                    }
                    

                    var result = LogitechCameraHandler.Instance.Connect(SelectedCameraIndex, forcePortrait);
                    if (!result.Success)
                    {
                        LogHandler.Log($"Logitech kamera bulunamadı: {result.Message}", true);
                        return false;
                    }
                    LogitechCameraHandler.Instance.OnFrameReceived += Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot += Instance_OnSnapshot;
                    LogitechCameraHandler.Instance.OnFpsUpdated += Instance_OnFpsUpdated;
                    Task.Delay(250).Wait();
                    this.OpenLight();
                    this.StartLiveView();
                    return true;
                }

                return false;

            }
            catch (Exception ex)
            {
                LogHandler.Log($"OpenSession Exception: {ex}", false);
                return false;
            }

        }
        /// <summary>
        /// Starts a capture run on a worker thread and returns at once. For each of 9 shots (1 for
        /// PASSPHOTO) the loop shows new poses, counts down and triggers the camera. The camera
        /// delivers each photo later through MainCamera_DownloadReady or Instance_OnSnapshot, which
        /// add it to Captureds; this loop never adds photos itself.
        /// </summary>
        [LogAspect]
        public void TakePicture()
        {
            try
            {
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                {
                    Player.Play(SOUND_TYPES.CAMERA);

                    LiveViewInfoText = LanguageViewModel.Instance.Translate("LookAtCamera");
                    RemainTime = 60;
                    CaptureTimeVisiable = Visibility.Visible;
                    PrintVisiable = Visibility.Hidden;
                    // The previous run's photos and the counter are cleared on the calling thread
                    // before the worker starts, so the new photos start at index 0 and the count
                    // at 0.
                    Captureds.Clear();
                    RemainCaptureCount = 0;
                    CaptureButtonEnable = false;
                    Task.Run(() =>
                    {
                        // A CANON run takes roughly 9 × (3.5 s countdown + shot + 1 s pause).
                        var count = 9;
                        if (Menu.Type == MENU_TYPES.PASSPHOTO) count = 1;
                        // loveIndex runs from 0 to 8 and picks the SELFILOVE poses in groups:
                        // shots 0–2 use pose 0, 3–4 pose 1, 5–6 pose 2 and 7–8 pose 3.
                        int loveIndex = 0;
                        while (count > 0)
                        {
                            if (Menu.Type == MENU_TYPES.SELFILOVE)
                            {
                                GenerateRandomLoveLeftPose(loveIndex);
                                GenerateRandomLoveRightPose(loveIndex);
                            }
                            else
                            {
                                GenerateRandomLeftPose();
                                GenerateRandomRightPose();
                            }
                            // The idle countdown restarts before every shot.
                            RemainTime = 60;
                            RemainCaptureTime = 5;
                            // Five ticks of 700 ms: RemainCaptureTime shows 5, 4, 3, 2, 1 and
                            // reaches 0 after about 3.5 s.
                            while (RemainCaptureTime >= 1)
                            {
                                Task.Delay(700).Wait();
                                RemainCaptureTime--;
                            }
                            CaptureTimeVisiable = Visibility.Hidden;
                            // If the camera has been lost since the session opened, the session is
                            // reopened before the shot. OpenSession's result is not checked, so a
                            // failed reopen shows up as a failed TakePhoto below.
                            if (CanonCameraHandler.Instance.MainCamera == null || !CanonCameraHandler.Instance.MainCamera.SessionOpen)
                                OpenSession();

                            var result = CanonCameraHandler.Instance.TakePhoto();
                            if (!result.Success)
                            {
                                LogHandler.Log(result.Message ?? "", false);
                                // A failed shot ends the whole run, and the remaining shots are
                                // not taken; the customer can start a new run.
                                CaptureButtonEnable = true;
                                CaptureTimeVisiable = Visibility.Hidden;
                                return;
                            }
                            // The CANON loop waits one second after each shot before the next
                            // countdown appears; the LOGITECH loop below has no such pause.
                            Task.Delay(1000).Wait();
                            CaptureTimeVisiable = Visibility.Visible;
                            count--;
                            loveIndex++;
                        }

                        // After the last shot the countdown is reset to 5 and hidden. The capture
                        // button comes back through the photo handlers when the last photo
                        // arrives, not here.
                        RemainCaptureTime = 5;
                        CaptureTimeVisiable = Visibility.Hidden;
                    });
                }

                if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    Player.Play(SOUND_TYPES.CAMERA);

                    LiveViewInfoText = LanguageViewModel.Instance.Translate("LookAtCamera");
                    RemainTime = 60;
                    CaptureTimeVisiable = Visibility.Visible;
                    PrintVisiable = Visibility.Hidden;
                    Captureds.Clear();
                    RemainCaptureCount = 0;
                    CaptureButtonEnable = false;
                    Task.Run(() =>
                    {
                        var count = 9;
                        if (Menu.Type == MENU_TYPES.PASSPHOTO) count = 1;
                        int loveIndex = 0;
                        while (count > 0)
                        {
                            if (Menu.Type == MENU_TYPES.SELFILOVE)
                            {
                                GenerateRandomLoveLeftPose(loveIndex);
                                GenerateRandomLoveRightPose(loveIndex);
                            }
                            else
                            {
                                GenerateRandomLeftPose();
                                GenerateRandomRightPose();
                            }
                            RemainTime = 60;
                            RemainCaptureTime = 5;
                            while (RemainCaptureTime >= 1)
                            {
                                Task.Delay(700).Wait();
                                RemainCaptureTime--;
                            }

                            // The LOGITECH path plays the shutter sound itself, just before
                            // triggering the shot.
                            Player.Play(SOUND_TYPES.SHUTTER);
                            var result = LogitechCameraHandler.Instance.TakePhoto();
                            if (!result.Success)
                            {
                                LogHandler.Log(result.Message ?? "", false);
                                CaptureButtonEnable = true;
                                CaptureTimeVisiable = Visibility.Hidden;
                                return;
                            }

                            CaptureTimeVisiable = Visibility.Visible;
                            count--;
                            loveIndex++;
                        }

                        RemainCaptureTime = 5;
                        CaptureTimeVisiable = Visibility.Hidden;
                    });
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(TakePicture)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Releases the camera. For CANON it stops live view and clears the frame first; then it
        /// removes the handlers OpenSession added, disconnects and turns the lights off. The caller
        /// is blocked for about 1.75 s on CANON (250 + 500 + 1000 ms) and 1.25 s on LOGITECH. A
        /// failed result is logged, and the following steps still run.
        /// </summary>
        [LogAspect]
        public void CloseSession()
        {
            try
            {
                Task.Delay(250).Wait();
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                {
                    var liveViewStopResult = CanonCameraHandler.Instance.StopLiveView();
                    if (!liveViewStopResult.Success)
                        LogHandler.Log(liveViewStopResult.Message ?? "", false);

                    Task.Delay(500).Wait();
                    LiveView = null;
                    CaptureButtonEnable = false;

                    CanonCameraHandler.Instance.MainCamera.DownloadReady -= MainCamera_DownloadReady;
                    CanonCameraHandler.Instance.MainCamera.LiveViewUpdated -= MainCamera_LiveViewUpdated;
                    CanonCameraHandler.Instance.MainCamera.StateChanged -= MainCamera_StateChanged;

                    var disconnectResult = CanonCameraHandler.Instance.Disconnect();
                    if (!disconnectResult.Success)
                        LogHandler.Log(disconnectResult.Message ?? "", false);

                    this.CloseLight();

                    Task.Delay(1000).Wait();
                }

                if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    LogitechCameraHandler.Instance.OnFrameReceived -= Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot -= Instance_OnSnapshot;
                    LogitechCameraHandler.Instance.OnFpsUpdated -= Instance_OnFpsUpdated;

                    var disconnectResult = LogitechCameraHandler.Instance.Disconnect();
                    if (!disconnectResult.Success)
                        LogHandler.Log(disconnectResult.Message ?? "", false);

                    this.CloseLight();

                    Task.Delay(1000).Wait();
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"CloseSession Exception: {ex}", false);
            }
        }
        /// <summary>
        /// On success this enables the capture button and draws poses. If the start fails it
        /// returns early and leaves the button in its previous state. For SELFILOVE the love poses
        /// for index 0 replace the random ones drawn just before.
        /// </summary>
        [LogAspect]
        public void StartLiveView()
        {
            try
            {
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                {
                    // OpenSession ends by calling this method, so when a reopen succeeds live view
                    // is started by that inner call and then once more here.
                    if (CanonCameraHandler.Instance.MainCamera == null || !CanonCameraHandler.Instance.MainCamera.SessionOpen)
                        OpenSession();

                    var result = CanonCameraHandler.Instance.StartLiveView();
                    if (!result.Success)
                    {
                        LogHandler.Log(result.Message ?? "", false);
                        return;
                    }
                }

                if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    var result = LogitechCameraHandler.Instance.StartLiveView();
                    if (!result.Success)
                    {
                        LogHandler.Log(result.Message ?? "", false);
                        return;
                    }
                }
                this.CaptureButtonEnable = true;
                GenerateRandomLeftPose();
                GenerateRandomRightPose();
                if (Menu.Type == MENU_TYPES.SELFILOVE)
                {
                    GenerateRandomLoveLeftPose(0);
                    GenerateRandomLoveRightPose(0);
                }
                else
                {
                    GenerateRandomLeftPose();
                    GenerateRandomRightPose();
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(StartLiveView)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// The StopLiveView result is ignored. The photo handlers call this while the selection
        /// popup is open.
        /// </summary>
        [LogAspect]
        public void PauseLiveView()
        {
            try
            {
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                    CanonCameraHandler.Instance.StopLiveView();
                else if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                    LogitechCameraHandler.Instance.StopLiveView();

            }
            catch (Exception ex)
            {
                LogHandler.Log($"PauseLiveView Error: {ex.Message}", false);
            }
        }
        /// <summary>
        /// The StartLiveView result is ignored. The capture button and poses stay as they are,
        /// unlike after StartLiveView.
        /// </summary>
        [LogAspect]
        public void ResumeLiveView()
        {
            try
            {
                if (Device.Camera.Type == CAMERA_TYPES.CANON)
                    CanonCameraHandler.Instance.StartLiveView();
                else if (Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                    LogitechCameraHandler.Instance.StartLiveView();

            }
            catch (Exception ex)
            {
                LogHandler.Log($"ResumeLiveView Error: {ex.Message}", false);
            }
        }
        private void Instance_OnFpsUpdated(int fps)
        {
            this.CurrentFps = fps;
        }
        [LogAspect]
        public void OpenCapturedPopup()
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new CapturedPopup();
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(OpenCapturedPopup)}: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Turns a CANON download into a photo file sized for the layout and keeps a device-named
        /// copy of it. On the UI thread it then adds the photo to Captureds. The ninth photo also
        /// builds filter thumbnails and opens the selection popup, and a PASSPHOTO photo renders
        /// its preview at once.
        /// </summary>
        [LogAspect]
        private void MainCamera_DownloadReady(Camera sender, DownloadInfo Info)
        {
            try
            {
                // Photos are stored under the local application data folder in SelfUI\Captureds,
                // which is created on first use.
                var imageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Captureds");
                if (!Directory.Exists(imageDirectory))
                    Directory.CreateDirectory(imageDirectory);

                sender.DownloadFile(Info, imageDirectory);

                string fileName = Path.Combine(imageDirectory, Info.FileName);

                Manager.CameraHandlers.CanonCameraHandler.RotateImageIfNeeded(fileName);

                var size = ImageHandler.GetCapturedSizes(Menu.Type)
                    .FirstOrDefault();

                // Reading the bytes into a MemoryStream first keeps the Bitmap from holding the
                // file open, as GDI+ does with a path, so the same file can be overwritten with
                // the cropped result below.
                using (var img = new Bitmap(new MemoryStream(File.ReadAllBytes(fileName))))
                {
                    // The photo is mirrored before cropping, matching the mirrored live view;
                    // ScaleToFill and then CropCenter with the same size give the layout's shape,
                    // and the file is overwritten as JPEG under its own name.
                    img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    using (var scaled = ImageHandler.ScaleToFill(img, size.width, size.height))
                    using (var cropped = ImageHandler.CropCenter(scaled, size.width, size.height))
                    {
                        cropped.Save(fileName, ImageFormat.Jpeg);
                    }
                    // The device-named copy is the saved crop flipped back to the camera's
                    // orientation, and each new shot overwrites it under the same name.
                    string cameraLastSavedFilePath = Path.Combine(imageDirectory, Device.DeviceName + ".jpg");
                    using (var rotated = new Bitmap(fileName))
                    {
                        rotated.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        rotated.Save(cameraLastSavedFilePath, ImageFormat.Jpeg);
                    }
                    CameraLastImagePath = cameraLastSavedFilePath;
                }

                // The preview animation shows the mirrored crop, not the device-named copy.
                PreviewAnimationImagePath = fileName;
                PreviewAnimationVisibility = Visibility.Visible;
                PreviewAnimationRequested?.Invoke();

                // Invoke blocks this handler's thread until the UI work is done, including the
                // modal selection popup on the ninth photo.
                Application.Current.Dispatcher.Invoke(() =>
                {

                    Captureds.Add(new SelfUI.Models.CapturedModel
                    {
                        IsPreview = false,
                        IsSelected = false,
                        Path = fileName
                    });
                    this.RemainCaptureCount += 1;

                    // A PASSPHOTO run has one photo, so its arrival re-enables capture and renders
                    // the biometric preview at once.
                    if (Menu.Type == MENU_TYPES.PASSPHOTO)
                    {
                        if (this.Captureds.Count >= 1)
                        {
                            this.CaptureButtonEnable = true;
                            this.GeneratePreview(false);
                        }
                    }
                    else if (this.Captureds.Count >= 9)
                    {
                        // This branch runs on the ninth photo of a run. TakePicture clears
                        // Captureds before each run, so the count reaches 9 once per run.
                        this.FilterVisiable = Visibility.Visible;
                        this.FilterCaptureds.Clear();
                        var filterTypes = new[]
                        {
                            FILTER_TYPES.NORMAL,
                            FILTER_TYPES.RETRO,
                            FILTER_TYPES.ROSE
                        };
                        // The filter thumbnails are built from the last photo only. Each filtered
                        // bitmap is PNG-encoded into a stream, loaded with OnLoad so the stream
                        // can be disposed right away, and frozen so other threads can read it.
                        foreach (FILTER_TYPES type in filterTypes)
                        {
                            using (Bitmap filtered = ImageHandler.FilterImage(fileName, type))
                            {
                                using (var memoryS = new MemoryStream())
                                {
                                    filtered.Save(memoryS, ImageFormat.Png);
                                    memoryS.Position = 0;

                                    BitmapImage bitmapImage = new();
                                    bitmapImage.BeginInit();
                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bitmapImage.StreamSource = memoryS;
                                    bitmapImage.EndInit();
                                    bitmapImage.Freeze();

                                    // VINTAGE and SELFIRETRO start with RETRO preselected; every
                                    // other layout starts with NORMAL.
                                    this.FilterCaptureds.Add(new FilterModel
                                    {
                                        Type = type,
                                        Image = bitmapImage,
                                        Name = type.ToString(),
                                        IsSelected = Menu.Type == MENU_TYPES.VINTAGE || Menu.Type == MENU_TYPES.SELFIRETRO ? type == FILTER_TYPES.RETRO : type == FILTER_TYPES.NORMAL,
                                    });
                                }
                            }
                        }
                        CaptureButtonEnable = true;
                        LiveViewInfoText = LanguageViewModel.Instance.Translate("MakeYourSelections");
                        // Live view is paused while the selection popup is open. Afterwards it
                        // resumes only if the camera page is still current, so not after a print
                        // has already moved to the menu page.
                        this.PauseLiveView();

                        // ShowDialog blocks until the popup closes.
                        CapturedPopup popup = new CapturedPopup();
                        popup.Dispatcher.Invoke(() => popup.ShowDialog());
                        popup.Close();

                        if (this.CurrentPage is CameraPage)
                            this.ResumeLiveView();
                    }
                });
            }
            catch (Exception ex)
            {
                // On any failure the capture button is enabled again, and the exception is logged.
                CaptureButtonEnable = true;
                LogHandler.Log($"Error while handling photo in MainCamera_DownloadReady: {ex.Message}", false);
            }
        }
        private void MainCamera_StateChanged(Camera sender, StateEventID eventID, int parameter)
        {
            // A camera shutdown event tears down the session through CloseSession.
            if (eventID == StateEventID.Shutdown)
                this.CloseSession();
        }
        
        /// <summary>
        /// Converts each CANON live-view JPEG frame into a WriteableBitmap rotated by 90° and
        /// mirrored. Freezing lets the UI thread use a bitmap built on this handler's thread. A
        /// frame that fails to decode is logged, and the previous frame stays on screen.
        /// </summary>
        private void MainCamera_LiveViewUpdated(Camera sender, Stream img)
        {
            try
            {
                // Decoding starts from the beginning of the stream.
                img.Position = 0;
                using (var stream = new WrapStream(img))
                {
                    // OnLoad decodes the whole frame right away, so nothing reads the stream after
                    // the using block disposes the wrapper.
                    var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var transforms = new TransformGroup();
                    transforms.Children.Add(new RotateTransform(90));
                    transforms.Children.Add(new ScaleTransform(-1, 1));
                    var transformed = new TransformedBitmap(bitmap, transforms);
                    var writeable = new WriteableBitmap(transformed);
                    writeable.Freeze();
                    this.LiveView = writeable;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("An error occurred while MainCamera_LiveViewUpdated: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Takes ownership of each LOGITECH frame and disposes it. The frame is re-encoded as JPEG
        /// to build a mirrored, frozen WriteableBitmap; unlike CANON frames, no rotation is
        /// applied.
        /// </summary>
        private void Instance_OnFrameReceived(Bitmap frame)
        {
            try
            {
                if (frame == null)
                    return;

                using (frame)
                using (var ms = new MemoryStream())
                {
                    // Encoding to JPEG and decoding with OnLoad gives a WPF bitmap that no longer
                    // depends on the GDI+ frame disposed by the using.
                    frame.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Seek(0, SeekOrigin.Begin);

                    var bitmap = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var transformed = new TransformedBitmap(bitmap, new ScaleTransform(-1, 1));

                    var writeable = new WriteableBitmap(transformed);
                    writeable.Freeze();

                    LiveView = writeable;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("An error occurred in Instance_OnFrameReceived: " + ex.Message, false);
            }
        }
        /// <summary>
        /// Same flow as MainCamera_DownloadReady, for LOGITECH snapshots and for photos from
        /// AddUploadedPhoto. This handler names the file itself and disposes the frame when it is
        /// done.
        /// </summary>
        [LogAspect]
        private void Instance_OnSnapshot(Bitmap frame)
        {
            try
            {
                var imageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Captureds");
                if (!Directory.Exists(imageDirectory))
                    Directory.CreateDirectory(imageDirectory);

                // A timestamp plus a GUID keeps names unique even for several shots within one
                // second, in the form photo_<yyyyMMddHHmmss>_<guid>.jpg.
                string fileName = Path.Combine(
                    imageDirectory,
                    $"photo_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid()}.jpg");

                var size = ImageHandler.GetCapturedSizes(Menu.Type)
                    .FirstOrDefault();

                // The lock keeps other code that locks the same bitmap from using it while it is
                // copied.
                lock (frame)
                {
                    using (var img = new Bitmap(frame))
                    {
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        // SELFIBOOM, SELFIPRIME, SELFILOVE and VINTAGE crop with
                        // CropWithVerticalOffset and 0.35; every other layout crops at the center.
                        using (var scaled = ImageHandler.ScaleToFill(img, size.width, size.height))
                        using (var cropped = (Menu.Type == MENU_TYPES.SELFIBOOM || Menu.Type == MENU_TYPES.SELFIPRIME || Menu.Type == MENU_TYPES.SELFILOVE || Menu.Type == MENU_TYPES.VINTAGE) ?
                        ImageHandler.CropWithVerticalOffset(scaled, size.width, size.height, 0.35f) :
                        ImageHandler.CropCenter(scaled, size.width, size.height))
                        {
                            cropped.Save(fileName, ImageFormat.Jpeg);
                        }

                        string cameraLastSavedFilePath = Path.Combine(imageDirectory, Device.DeviceName + ".jpg");
                        // Unlike the Canon path, the device-named copy comes from the whole frame.
                        // It is full size, uncropped, and flipped twice back to the camera
                        // orientation.
                        using (var rotated = new Bitmap(img))
                        {
                            rotated.RotateFlip(RotateFlipType.RotateNoneFlipX);
                            rotated.Save(cameraLastSavedFilePath, ImageFormat.Jpeg);
                        }
                        CameraLastImagePath = cameraLastSavedFilePath;
                    }
                }
                PreviewAnimationImagePath = fileName;
                PreviewAnimationVisibility = Visibility.Visible;
                PreviewAnimationRequested?.Invoke();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Captureds.Add(new SelfUI.Models.CapturedModel
                    {
                        IsPreview = false,
                        IsSelected = false,
                        Path = fileName
                    });
                    this.RemainCaptureCount += 1;
                    if (Menu.Type == MENU_TYPES.PASSPHOTO)
                    {
                        if (Captureds.Count >= 1)
                        {
                            this.CaptureButtonEnable = true;
                            this.GeneratePreview(false);
                        }
                    }
                    else if (Captureds.Count >= 9)
                    {
                        FilterVisiable = Visibility.Visible;
                        FilterCaptureds.Clear();
                        var filterTypes = new[]
                        {
                            FILTER_TYPES.NORMAL,
                            FILTER_TYPES.RETRO,
                            FILTER_TYPES.ROSE
                        };
                        foreach (FILTER_TYPES type in filterTypes)
                        {
                            using (Bitmap filtered = ImageHandler.FilterImage(fileName, type))
                            {
                                using (var memoryS = new MemoryStream())
                                {
                                    filtered.Save(memoryS, ImageFormat.Png);
                                    memoryS.Position = 0;

                                    BitmapImage bitmapImage = new();
                                    bitmapImage.BeginInit();
                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bitmapImage.StreamSource = memoryS;
                                    bitmapImage.EndInit();
                                    bitmapImage.Freeze();

                                    FilterCaptureds.Add(new FilterModel
                                    {
                                        Type = type,
                                        Image = bitmapImage,
                                        Name = type.ToString(),
                                        IsSelected = Menu.Type == MENU_TYPES.VINTAGE || Menu.Type == MENU_TYPES.SELFIRETRO ? type == FILTER_TYPES.RETRO : type == FILTER_TYPES.NORMAL,
                                    });
                                }
                            }
                        }
                        CaptureButtonEnable = true;
                        LiveViewInfoText = LanguageViewModel.Instance.Translate("MakeYourSelections");
                        this.PauseLiveView();

                        CapturedPopup popup = new CapturedPopup();
                        popup.Dispatcher.Invoke(() => popup.ShowDialog());
                        popup.Close();

                        if (this.CurrentPage is CameraPage)
                            this.ResumeLiveView();
                    }
                });
            }
            catch (Exception ex)
            {
                CaptureButtonEnable = true;
                LogHandler.Log($"Error while handling photo in Instance_OnSnapshot: {ex.Message}", false);
            }
            finally
            {
                // The frame is disposed even when handling fails, so callers must not use it after
                // this returns.
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Logs the print on the server, then uploads the printed image together with the
        /// device-named camera copy. PASSPHOTO uses the biometric QR image's path instead of the
        /// plain print. If the print file is missing the method stops with a log entry; a missing
        /// camera copy is sent as an empty string.
        /// </summary>
        [LogAspect]
        public async Task UploadImageAsync()
        {
            try
            {
                string pathToPrint = Menu.Type == MENU_TYPES.PASSPHOTO ?
                                     this.OrginalPrintBiometricQRImagePath :
                                     this.OrginalPrintImagePath;

                if (string.IsNullOrEmpty(pathToPrint) || !File.Exists(pathToPrint))
                {
                    LogHandler.Log("UploadImageAsync HATA: Yazdırılacak orijinal dosya bulunamadı.", false);
                    return;
                }

                var printedImageBase64 = Convert.ToBase64String(File.ReadAllBytes(pathToPrint));

                string capturedImageBase64 = null;
                if (!string.IsNullOrEmpty(this.CameraLastImagePath) && File.Exists(this.CameraLastImagePath))
                {
                    capturedImageBase64 = Convert.ToBase64String(File.ReadAllBytes(this.CameraLastImagePath));
                }
                else
                {
                    capturedImageBase64 = "";
                }

                // The print file's GUID name without its extension identifies the print in both
                // server calls.
                var fileName = Path.GetFileNameWithoutExtension(pathToPrint);
                
                // ConfigureAwait(false) lets the rest run off the UI thread; nothing after these
                // awaits touches bound properties.
                await ApiHandler.AddPrintedLogAsync(
                    this.Device.DeviceName,
                    this.OrginalImageID,
                    this.Menu.Name,
                    fileName,
                    "",
                    this.Device.Id
                ).ConfigureAwait(false);

                await ApiHandler.UploadDigitalPhotoAsync(
                    printedImageBase64,
                    capturedImageBase64,
                    fileName,
                    this.Device.DeviceName
                ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Error: An unexpected error occurred during the upload process. Details: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Saves, margin-shifts and prints the current print image, then uploads it, shows the
        /// printing popup and returns to the menu. Used by BiometricCameraPage and CapturedPopup.
        /// Returns true when the print job was queued.
        /// </summary>
        [LogAspect]
        public bool PrintImage()
        {
            try
            {
                Player.Play(SOUND_TYPES.PRINT);

                // With no print image, nothing is saved or printed, and the method returns false
                // after the print sound.
                if (this.OrginalPrintImage != null)
                {
                    // JPEG at quality 100 is used for the original, the biometric QR copy and the
                    // shifted file.
                    var encoder = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var encoderParameters = new EncoderParameters(1);
                    encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)100);
                    
                    // The original goes to the path that GeneratePrint or the PASSPHOTO preview
                    // chose, and UploadImageAsync later reads it from there.
                    this.OrginalPrintImage.Save(this.OrginalPrintImagePath, encoder, encoderParameters);
                    this.OrginalPrintBiometricQRImage?.Save(this.OrginalPrintBiometricQRImagePath, encoder, encoderParameters);

                    // The canvas grows by the margins and the image sits offset inside it. For
                    // example, a 1200×1800 image with MarginX 20 and MarginY 10 gives a 1220×1810
                    // white canvas. DNP draws the image at (20,10); KODAK draws it at (20,0),
                    // leaving 10 white rows at the bottom, and then rotates the canvas to
                    // 1810×1220.
                    int marginX = this.Device.Printer.MarginX;
                    int marginY = this.Device.Printer.MarginY;

                    using (Bitmap bitmap = new Bitmap(this.OrginalPrintImage.Width + marginX, this.OrginalPrintImage.Height + marginY))
                    {
                        // 300 dpi is stored as resolution metadata; the pixels are unchanged.
                        bitmap.SetResolution(300f, 300f);
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.Clear(Color.White);
                            // Printer types other than DNP and KODAK leave the canvas blank and
                            // reach no print call below, so PrintImage returns false.
                            switch (this.Device.Printer.Type)
                            {
                                case PRINTER_TYPES.DNP:
                                    graphics.DrawImage(this.OrginalPrintImage, new Rectangle(marginX, marginY, this.OrginalPrintImage.Width, this.OrginalPrintImage.Height));
                                    break;
                                case PRINTER_TYPES.KODAK:
                                    graphics.DrawImage(this.OrginalPrintImage, new Rectangle(marginX, 0, this.OrginalPrintImage.Width, this.OrginalPrintImage.Height));
                                    break;
                            }
                        }
                        if (this.Device.Printer.Type == PRINTER_TYPES.KODAK)
                            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        
                        bitmap.Save(this.ShiftedPrintImagePath, encoder, encoderParameters);
                    }

                    bool isQueued = false;
                    switch (this.Device.Printer.Type)
                    {
                        case PRINTER_TYPES.DNP:
                            isQueued = PrintOn("Dnp", Manager.DnpHandlers.DnpHandler.Check, r => r.Count,
                                () => Manager.DnpHandlers.DnpHandler.Print(this.ShiftedPrintImagePath, this.Menu.Count, false));
                            break;
                        case PRINTER_TYPES.KODAK:
                            isQueued = PrintOn("Kodak", Manager.KodakHandlers.KodakHandler.Check, r => r.Count,
                                () => Manager.KodakHandlers.KodakHandler.Print(this.ShiftedPrintImagePath, this.Menu.Count, false));
                            break;
                    }

                    // The upload starts without being awaited, so the printing popup appears at
                    // once; upload errors are logged inside UploadImageAsync. After the popup
                    // closes, the session returns to the menu.
                    if (isQueued)
                    {
                        this.UploadImageAsync();
                        PrinterPopup printerPopup = new PrinterPopup();
                        printerPopup.ShowDialog();
                        this.NextCameraPage();
                    }
                    return isQueued;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred during the print process: {ex.Message}", false);
            }
            return false;
        }
        /// <summary>
        /// Checks the printer, stores its paper count, closes the session and prints; the DNP and
        /// Kodak results differ only in type. A failed check is logged and shown, and nothing is
        /// printed. Returns true when the print job was queued.
        /// </summary>
        private bool PrintOn<T>(string printerName, Func<T> check, Func<T, int> count, Func<T> print) where T : Manager.OperationResult
        {
            T firstCheck = check();
            if (!firstCheck.Success)
            {
                LogHandler.Log($"{printerName} Printer Hata: {firstCheck.Message}", true);
                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, firstCheck.Message, 60);
                popup.ShowDialog();
                return false;
            }
            int paper = count(firstCheck);
            // For example, a first check of 0 sheets followed by rechecks of 0 and 12 stops after
            // the second retry with RemainPaper 12. Three zero rechecks, or a failed recheck,
            // leave RemainPaper unchanged, and the print is still sent.
            int retry = 0;
            while (paper == 0 && retry < 3)
            {
                retry++;
                var recheck = check();
                if (recheck.Success) paper = count(recheck); else break;
            }
            if (paper > 0) Device.RemainPaper = paper;
            // The camera session and lights are closed before printing starts, which blocks this
            // thread for CloseSession's delays.
            CloseSession();
            return print().Success;
        }
        /// <summary>
        /// A photo sent from the phone goes through the same processing as a Logitech shot: saved
        /// in the captures folder, added to Captureds, and the counter follows.
        /// </summary>
        [LogAspect]
        public void AddUploadedPhoto(byte[] photo)
        {
            // GDI+ needs the stream to stay open while the bitmap is in use. Instance_OnSnapshot
            // finishes its copies before these usings dispose both.
            using (var stream = new MemoryStream(photo))
            using (var bitmap = new Bitmap(stream))
                Instance_OnSnapshot(bitmap);
        }
        /// <summary>
        /// Photos each layout needs, built as a new dictionary on every call. SelectCaptured offers
        /// Print only at exactly this count, for example 4 for SELFIBOOM and 9 for SELFIMIX.
        /// </summary>
        [LogAspect]
        public Dictionary<MENU_TYPES, int> GetThresholds()
        {
            return new Dictionary<MENU_TYPES, int>()
            {
                {MENU_TYPES.SELFIBOOM,4},
                {MENU_TYPES.SELFILOOP, 3},
                {MENU_TYPES.SELFIWAVE, 3},
                {MENU_TYPES.SELFIPRIME, 4},
                {MENU_TYPES.SELFIMIX, 9},
                {MENU_TYPES.SELFICUTE, 5},
                {MENU_TYPES.SELFIROLL, 3},
                {MENU_TYPES.SELFI4CUT, 4},
                {MENU_TYPES.SELFICARD, 2},
                {MENU_TYPES.SELFIRETRO, 3},
                {MENU_TYPES.VINTAGE, 4},
                {MENU_TYPES.SELFILOVE, 4},
                {MENU_TYPES.PASSPHOTO, 1},
                {MENU_TYPES.SELFIDREAM, 1},
                {MENU_TYPES.FILMARK, 3},
                {MENU_TYPES.CARIBOU_STYLE, 2}
            };
        }
        /// <summary>
        /// Sends the on levels for the front, top, back and init pins. RASPI values are sent
        /// unchanged. ARDUINO values are scaled from 0–100 to 0–255 with integer math, for example
        /// 60 → 60*255/100 = 153 and 33 → 84. Other light types send nothing.
        /// </summary>
        [LogAspect]
        public void OpenLight()
        {
            try
            {
                var setPwm = new List<Tuple<int, int>>();

                switch (Device.Light.Type)
                {
                    case LIGHT_TYPES.RASPI:
                        setPwm = new List<Tuple<int, int>>
                        {
                            new Tuple<int, int>(Device.Light.FrontPin, Device.Light.OpenFrontPwm),
                            new Tuple<int, int>(Device.Light.TopPin, Device.Light.OpenTopPwm),
                            new Tuple<int, int>(Device.Light.BackPin, Device.Light.OpenBackPwm),
                            new Tuple<int, int>(Device.Light.InitPin, Device.Light.OpenInitPwm),
                        };

                        var raspiResult = RaspberryHandler.Send(setPwm);
                        if (!raspiResult.Success)
                            LogHandler.Log($"Raspi hatası: {raspiResult.Message}", true);

                        break;

                    case LIGHT_TYPES.ARDUINO:
                        setPwm = new List<Tuple<int, int>>
                        {
                            new Tuple<int, int>(Device.Light.FrontPin, Device.Light.OpenFrontPwm*255/100),
                            new Tuple<int, int>(Device.Light.TopPin, Device.Light.OpenTopPwm*255/100),
                            new Tuple<int, int>(Device.Light.BackPin, Device.Light.OpenBackPwm*255/100),
                            new Tuple<int, int>(Device.Light.InitPin, Device.Light.OpenInitPwm*255/100),
                        };

                        var arduinoResult = ArduinoHandler.Send(setPwm);
                        if (!arduinoResult.Success)
                            LogHandler.Log($"Arduino hatası: {arduinoResult.Message}", false);

                        break;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Error while opening the light: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Same as OpenLight, with the close levels and the same 0–100 to 0–255 scaling for
        /// ARDUINO.
        /// </summary>
        [LogAspect]
        public void CloseLight()
        {
            try
            {
                var setPwm = new List<Tuple<int, int>>();
                switch (Device.Light.Type)
                {
                    case LIGHT_TYPES.RASPI:
                        setPwm = new List<Tuple<int, int>>
                        {
                            new Tuple<int, int>(Device.Light.FrontPin, Device.Light.CloseFrontPwm),
                            new Tuple<int, int>(Device.Light.TopPin, Device.Light.CloseTopPwm),
                            new Tuple<int, int>(Device.Light.BackPin, Device.Light.CloseBackPwm),
                            new Tuple<int, int>(Device.Light.InitPin, Device.Light.CloseInitPwm),
                        };

                        var raspiResult = RaspberryHandler.Send(setPwm);
                        if (!raspiResult.Success)
                            LogHandler.Log($"Raspi hatası: {raspiResult.Message}", true);

                        break;

                    case LIGHT_TYPES.ARDUINO:
                        setPwm = new List<Tuple<int, int>>
                        {
                            new Tuple<int, int>(Device.Light.FrontPin, Device.Light.CloseFrontPwm*255/100),
                            new Tuple<int, int>(Device.Light.TopPin, Device.Light.CloseTopPwm*255/100),
                            new Tuple<int, int>(Device.Light.BackPin, Device.Light.CloseBackPwm*255/100),
                            new Tuple<int, int>(Device.Light.InitPin, Device.Light.CloseInitPwm*255/100),
                        };

                        var arduinoResult = ArduinoHandler.Send(setPwm);
                        if (!arduinoResult.Success)
                            LogHandler.Log($"Arduino hatası: {arduinoResult.Message}", false);

                        break;
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"Error while closing the light: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Blocks the caller for 3 s between turning the lights on and off.
        /// </summary>
        [LogAspect]
        public void FlashLight()
        {
            try
            {
                OpenLight();
                Task.Delay(3000).Wait();
                CloseLight();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(FlashLight)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Renders the on-screen preview of the current layout from Captureds and the current
        /// selections, calling the ImageHandler method that matches the menu type. On success it
        /// sets PreviewPrintImage and Preview; on failure it hides Print. PASSPHOTO works
        /// differently: it starts processing in the background, returns at once and finishes on the
        /// UI thread.
        /// </summary>
        [LogAspect]
        public void GeneratePreview(bool resize = false)
        {
            try
            {
                // A PASSPHOTO preview gets a fresh ID each time, because the ID is drawn into the
                // QR. Other layouts keep an empty ID until GeneratePrint assigns one.
                if (Menu.Type == MENU_TYPES.PASSPHOTO) OrginalImageID = Guid.NewGuid();
                else OrginalImageID = Guid.Empty;
                // The filter falls back to NORMAL when none is selected, which is the case before
                // the ninth photo arrives.
                var request = new ImageProcessRequest()
                {
                    SelectedMenu = this.Menu,
                    Captureds = Captureds.ToList(),
                    IsPreview = true,
                    FilterType = this.FilterCaptureds.FirstOrDefault(f => f.IsSelected)?.Type ?? FILTER_TYPES.NORMAL,
                    ImageId = this.OrginalImageID,
                    IsResize = resize
                };
                var result = new ImageProcessResponse();

                switch (Menu.Type)
                {
                    case MENU_TYPES.SELFIBOOM:
                        result = ImageHandler.SelfiBoom(request);
                        break;
                    case MENU_TYPES.SELFILOOP:
                        result = ImageHandler.SelfiLoop(request);
                        break;
                    case MENU_TYPES.SELFIWAVE:
                        result = ImageHandler.SelfiWave(request);
                        break;
                    case MENU_TYPES.SELFIPRIME:
                        result = ImageHandler.SelfiPrime(request);
                        break;
                    case MENU_TYPES.SELFIMIX:
                        result = ImageHandler.SelfiMix(request);
                        break;
                    case MENU_TYPES.SELFICUTE:
                        result = ImageHandler.SelfiCute(request);
                        break;
                    case MENU_TYPES.SELFIROLL:
                        result = ImageHandler.SelfiRoll(request);
                        break;
                    case MENU_TYPES.SELFI4CUT:
                        result = ImageHandler.Selfi4Cut(request);
                        break;
                    case MENU_TYPES.SELFICARD:
                        result = ImageHandler.SelfiCard(request);
                        break;
                    case MENU_TYPES.SELFIRETRO:
                        result = ImageHandler.SelfiRetro(request);
                        break;
                    case MENU_TYPES.VINTAGE:
                        result = ImageHandler.Vintage(request);
                        break;
                    case MENU_TYPES.SELFILOVE:
                        result = ImageHandler.SelfiLove(request);
                        break;
                    case MENU_TYPES.CARIBOU_STYLE:
                        result = ImageHandler.CaribouStyle(request);
                        break;
                    case MENU_TYPES.FILMARK:
                        result = ImageHandler.Filmark(request);
                        break;
                    case MENU_TYPES.SELFIDREAM:
                        // SELFIDREAM runs on the thread pool while this thread waits for it.
                        // GetAwaiter().GetResult() passes the original exception to the catch
                        // below instead of wrapping it in an AggregateException.
                        result = Task.Run(() => ImageHandler.SelfiDream(request)).GetAwaiter().GetResult();
                        break;
                    case MENU_TYPES.PASSPHOTO:
                        {
                            try
                            {
                                string tempSaveDirectory
                                    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Print");
                                if (!Directory.Exists(tempSaveDirectory))
                                    Directory.CreateDirectory(tempSaveDirectory);

                                // PASSPHOTO gets its three output paths here; PrintImage later
                                // saves the bitmaps set in the continuation below to these paths.
                                this.OrginalPrintImagePath = Path.Combine(tempSaveDirectory, $"{Guid.NewGuid()}.jpg");
                                this.ShiftedPrintImagePath = Path.Combine(tempSaveDirectory, $"{Guid.NewGuid()}.jpg");
                                this.OrginalPrintBiometricQRImagePath = Path.Combine(tempSaveDirectory, $"{Guid.NewGuid()}.jpg");

                                this.IsBiometricPreparing = Visibility.Visible;
                                // ContinueWith runs whether the task succeeds or faults; t.Result
                                // is read only after IsFaulted has been checked.
                                Task.Run(() => ImageHandler.PassPhoto(
                                        request,
                                        this.Destination.DecupeCode,
                                        this.Destination.Country,
                                        this.Device.DeviceName))
                                    .ContinueWith((t) =>
                                    {
                                        // The continuation runs on a pool thread, so every UI
                                        // update is marshaled to the dispatcher.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            try
                                            {
                                                this.IsBiometricPreparing = Visibility.Collapsed;

                                                if (t.IsFaulted || t.Result == null)
                                                {
                                                    this.PrintVisiable = Visibility.Hidden;
                                                    new BiometricErrorPopup().ShowDialog();
                                                    return;
                                                }

                                                var passportResult = t.Result;
                                                if (!passportResult.Success)
                                                {
                                                    this.PrintVisiable = Visibility.Hidden;
                                                    new BiometricErrorPopup().ShowDialog();
                                                    return;
                                                }

                                                if (passportResult.QR != null)
                                                {
                                                    // The on-screen QR encodes OrginalImageID at
                                                    // 130×130. It is built only when the processing
                                                    // result includes its own QR.
                                                    var qrIdBitmap = ImageHandler.GenerateQRCode(this.OrginalImageID, 130, 130);
                                                    using (var memoryS = new MemoryStream())
                                                    {
                                                        qrIdBitmap.Save(memoryS, ImageFormat.Png);
                                                        memoryS.Position = 0;
                                                        var bitmapImage = new BitmapImage();
                                                        bitmapImage.BeginInit();
                                                        bitmapImage.StreamSource = memoryS;
                                                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                                        bitmapImage.EndInit();
                                                        bitmapImage.Freeze();
                                                        this.PrintQR = bitmapImage;
                                                    }
                                                }

                                                // Copies are made because the setters take ownership
                                                // of the bitmaps and dispose them when replaced,
                                                // while the result's bitmaps are disposed a few
                                                // lines below.
                                                this.OrginalPrintImage = new Bitmap(passportResult.Image);
                                                this.PreviewPrintImage = new Bitmap(passportResult.Image);

                                                this.OrginalPrintBiometricQRImage = (passportResult.QR != null)
                                                                                    ? new Bitmap(passportResult.QR)
                                                                                    : null;

                                                using (var memoryS = new MemoryStream())
                                                {
                                                    passportResult.Image.Save(memoryS, ImageFormat.Png);
                                                    memoryS.Position = 0;
                                                    var bitmapImage = new BitmapImage();
                                                    bitmapImage.BeginInit();
                                                    bitmapImage.StreamSource = memoryS;
                                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                                    // DecodePixelWidth 1200 shrinks only the displayed
                                                    // preview; the full-size bitmap stays in
                                                    // OrginalPrintImage.
                                                    bitmapImage.DecodePixelWidth = 1200;
                                                    bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                                    bitmapImage.EndInit();
                                                    bitmapImage.Freeze();
                                                    this.Preview = bitmapImage;
                                                }

                                                passportResult.Image?.Dispose();
                                                passportResult.QR?.Dispose();

                                                this.PrintVisiable = Visibility.Visible;
                                            }
                                            catch
                                            {
                                                this.PrintVisiable = Visibility.Hidden;
                                                new BiometricErrorPopup().ShowDialog();
                                            }
                                        });
                                    });
                            }
                            catch
                            {
                                this.IsBiometricPreparing = Visibility.Collapsed;
                                this.PrintVisiable = Visibility.Hidden;
                                new SelfUI.View.BiometricErrorPopup().ShowDialog();
                            }
                        }
                        // The return skips the result handling below, which the continuation takes
                        // over for PASSPHOTO.
                        return;
                }
                if (result.Success)
                {

                    // The preview keeps its own copy in PreviewPrintImage, and the result's
                    // bitmaps are disposed once encoded.
                    this.PreviewPrintImage = new Bitmap(result.Image);
                    using (var memoryS = new MemoryStream())
                    {
                        result.Image.Save(memoryS, ImageFormat.Png);
                        memoryS.Position = 0;
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memoryS;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                        this.Preview = bitmapImage;
                    }
                    result.Image?.Dispose();
                    result.QR?.Dispose();
                }
                else
                {
                    // A failed render hides Print and clears the preview, even when enough photos
                    // are selected.
                    this.PrintVisiable = Visibility.Hidden;
                    this.Preview = null;
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GeneratePreview)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Renders the full-size print to a new file path for every layout except PASSPHOTO, with
        /// today's date as text, and sets OrginalPrintImage, Preview and PrintQR from the result.
        /// Unlike GeneratePreview it rethrows after logging, so callers see the failure.
        /// </summary>
        [LogAspect]
        public ImageProcessResponse GeneratePrint(bool resize = false)
        {
            try
            {
                string tempSaveDirectory
                    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Print");
                if (!Directory.Exists(tempSaveDirectory))
                    Directory.CreateDirectory(tempSaveDirectory);

                // PASSPHOTO keeps the ID from its last preview, the one already drawn into its QR;
                // every other layout gets a new ID for each print.
                if (Menu.Type != MENU_TYPES.PASSPHOTO) OrginalImageID = Guid.NewGuid();

                // New GUID file names on every call mean earlier print files are never
                // overwritten.
                this.OrginalPrintImagePath = Path.Combine(tempSaveDirectory, $"{Guid.NewGuid()}.jpg");
                this.ShiftedPrintImagePath = Path.Combine(tempSaveDirectory, $"{Guid.NewGuid()}.jpg");

                var request = new ImageProcessRequest()
                {
                    SelectedMenu = this.Menu,
                    Captureds = Captureds.ToList(),
                    OutputPath = this.OrginalPrintImagePath,
                    ImageId = this.OrginalImageID,
                    IsPreview = false,
                    FilterType = this.FilterCaptureds.FirstOrDefault(f => f.IsSelected)?.Type ?? FILTER_TYPES.NORMAL,
                    IsResize = resize,
                };
                // ToShortDateString uses the current culture's date format.
                request.Text = DateTime.Now.ToShortDateString();
                var result = new ImageProcessResponse();

                switch (Menu.Type)
                {
                    case MENU_TYPES.SELFIBOOM:
                        result = ImageHandler.SelfiBoom(request);
                        break;
                    case MENU_TYPES.SELFILOOP:
                        result = ImageHandler.SelfiLoop(request);
                        break;
                    case MENU_TYPES.SELFIWAVE:
                        result = ImageHandler.SelfiWave(request);
                        break;
                    case MENU_TYPES.SELFIPRIME:
                        result = ImageHandler.SelfiPrime(request);
                        break;
                    case MENU_TYPES.SELFIMIX:
                        result = ImageHandler.SelfiMix(request);
                        break;
                    case MENU_TYPES.SELFICUTE:
                        result = ImageHandler.SelfiCute(request);
                        break;
                    case MENU_TYPES.SELFIROLL:
                        result = ImageHandler.SelfiRoll(request);
                        break;
                    case MENU_TYPES.SELFI4CUT:
                        result = ImageHandler.Selfi4Cut(request);
                        break;
                    case MENU_TYPES.SELFICARD:
                        result = ImageHandler.SelfiCard(request);
                        break;
                    case MENU_TYPES.SELFIRETRO:
                        result = ImageHandler.SelfiRetro(request);
                        break;
                    case MENU_TYPES.VINTAGE:
                        result = ImageHandler.Vintage(request);
                        break;
                    case MENU_TYPES.SELFILOVE:
                        result = ImageHandler.SelfiLove(request);
                        break;
                    case MENU_TYPES.CARIBOU_STYLE:
                        result = ImageHandler.CaribouStyle(request);
                        break;
                    case MENU_TYPES.FILMARK:
                        result = ImageHandler.Filmark(request);
                        break;
                    case MENU_TYPES.SELFIDREAM:
                        result = Task.Run(() => ImageHandler.SelfiDream(request)).GetAwaiter().GetResult();
                        break;
                }

                if (result.Success)
                {
                    // PrintQR is replaced only when the result has a QR; otherwise the previous
                    // one stays.
                    if (result.QR != null)
                    {
                        using (var memoryS = new MemoryStream())
                        {
                            result.QR.Save(memoryS, ImageFormat.Png);
                            memoryS.Position = 0;
                            var bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.StreamSource = memoryS;
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();
                            this.PrintQR = bitmapImage;
                        }
                    }
                    // Only OrginalPrintImage is set here; PreviewPrintImage keeps the copy from
                    // the last preview.
                    this.OrginalPrintImage = new Bitmap(result.Image);
                    using (var memoryS = new MemoryStream())
                    {
                        result.Image.Save(memoryS, ImageFormat.Png);
                        memoryS.Position = 0;
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memoryS;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                        this.Preview = bitmapImage;
                    }
                    result.Image?.Dispose();
                    result.QR?.Dispose();
                }
                else
                {
                    this.PrintVisiable = Visibility.Hidden;
                    this.Preview = null;
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GeneratePrint)}: {ex.Message}", false);
                throw;
            }
        }
        /// <summary>
        /// Picks an entry uniformly at random. With no device or an empty list, the current pose
        /// stays.
        /// </summary>
        [LogAspect]
        public void GenerateRandomLeftPose()
        {
            try
            {
                if (Device?.LeftPoses != null && Device.LeftPoses.Count > 0)
                    RandomLeftPose = Device.LeftPoses[_random.Next(Device.LeftPoses.Count)];
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GenerateRandomLeftPose)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        public void GenerateRandomRightPose()
        {
            try
            {
                if (Device?.RightPoses != null && Device.RightPoses.Count > 0)
                    RandomRightPose = Device.RightPoses[_random.Next(Device.RightPoses.Count)];
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GenerateRandomRightPose)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Despite the name, the choice is not random: the shot index selects pose 0 for shots 0–2,
        /// 1 for 3–4, 2 for 5–6 and 3 from 7 on. For example, index 5 gives pose 2. If the list has
        /// fewer entries than that number, the previous pose stays.
        /// </summary>
        [LogAspect]
        public void GenerateRandomLoveLeftPose(int index)
        {
            try
            {
                if (Device?.LoveLeftPoses != null && Device.LoveLeftPoses.Count > 0)
                {
                    int poseNumber;
                    if (index <= 2) poseNumber = 0;
                    else if (index <= 4) poseNumber = 1;
                    else if (index <= 6) poseNumber = 2;
                    else poseNumber = 3;
                    if (poseNumber < Device.LoveLeftPoses.Count)
                        RandomLeftPose = Device.LoveLeftPoses[poseNumber];
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GenerateRandomLoveLeftPose)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Same mapping from shot index to pose as GenerateRandomLoveLeftPose, applied to the
        /// right-hand list.
        /// </summary>
        [LogAspect]
        public void GenerateRandomLoveRightPose(int index)
        {
            try
            {
                if (Device?.LoveRightPoses != null && Device.LoveRightPoses.Count > 0)
                {
                    int poseNumber;
                    if (index <= 2) poseNumber = 0;
                    else if (index <= 4) poseNumber = 1;
                    else if (index <= 6) poseNumber = 2;
                    else poseNumber = 3;
                    if (poseNumber < Device.LoveRightPoses.Count)
                        RandomRightPose = Device.LoveRightPoses[poseNumber];
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(GenerateRandomLoveRightPose)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Returns the session to its starting state for the next customer: the first menu, no
        /// barcode, payment, destination or document, no photos, filters, previews or QR codes, and
        /// capture enabled. Source and the current language are kept.
        /// </summary>
        [LogAspect]
        public void ClearCache()
        {
            try
            {
                if (Device != null)
                {
                    // Without a device, Menu keeps its current value.
                    if (Device.Menus.FirstOrDefault() != null)
                        Menu = Device.Menus.First();
                }

                Barcode = new BarcodeModel();
                Payment = null;
                // Destination is cleared before Document, so the Document setter sees both unset
                // and points the guide back to its first step.
                Destination = null;
                Document = null;
                CaptureButtonEnable = true;
                Paid = 0;
                // NextPaymentPage recomputes Remain from the menu price when the next payment
                // starts.
                Remain = 1000;
                DiscountAmount = 0;
                Preview = null;
                PrintQR = null;
                PhoneQR = null;
                CameraLastImagePath = null;
                SelectedCameraIndex = 0;
                // Disposed explicitly and then set to null; assigning null releases this object's
                // reference.
                PreviewPrintImage?.Dispose();
                PreviewPrintImage = null;
                OrginalPrintImage?.Dispose();
                OrginalPrintImage = null;
                OrginalPrintBiometricQRImage?.Dispose();
                OrginalPrintBiometricQRImage = null;
                LiveViewInfoText = LanguageViewModel.Instance.Translate("TakePhoto");
                Captureds.Clear();
                FilterCaptureds.Clear();
                RemainCaptureCount = 0;
                IsBiometricPreparing = Visibility.Collapsed;
                FilterVisiable = Visibility.Collapsed;
                this.PosPaymentSuccess = false;
                BioContinueVisiable = Visibility.Hidden;
                BioMouseCursor1 = Visibility.Visible;
                BioMouseCursor2 = Visibility.Hidden;
                // Clearing LiveView blanks the camera image until a new frame arrives.
                LiveView = null;
                this.PrintVisiable = Visibility.Hidden;
                this.PreviewAnimationImagePath = string.Empty;
                this.PreviewAnimationVisibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(ClearCache)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Only closes the camera session, which also turns the lights off.
        /// </summary>
        [LogAspect]
        public void StopDevices()
        {
            try
            {
                this.CloseSession();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(StopDevices)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Each open popup raises the count, blurs the background and stops the idle timer.
        /// PopupClosed has to be called once for each call here to bring the blur back to 0.
        /// </summary>
        [LogAspect]
        public void PopupOpened()
        {
            try
            {
                this.ActivePopupCount++;

                this.BlurRadius = 10;
                this.IsRemainTimeEnable = false;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PopupOpened)}: {ex.Message}", false);
            }
        }
        [LogAspect]
        public void PopupClosed()
        {
            try
            {
                this.ActivePopupCount--;
                // The count is clamped at zero, so an extra close cannot make it negative. When
                // the last popup closes, the blur is removed and the idle timer follows the page
                // again.
                if (this.ActivePopupCount <= 0)
                {
                    this.ActivePopupCount = 0;
                    this.BlurRadius = 0;
                    if (this.CurrentPage is MenuPage)
                        this.IsRemainTimeEnable = false;
                    else
                        this.IsRemainTimeEnable = true;
                }

            }
            catch (Exception ex)
            {
                LogHandler.Log($"An error occurred in {nameof(PopupClosed)}: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Replaces all photo, pallet or theme, and sticker choices with random ones in a single
        /// tap.
        /// </summary>
        [LogAspect]
        public void RandomizeSelections()
        {
            try
            {
                var minPhotoCount = this.RequiredPhotoCount;

                foreach (var item in Captureds)
                {
                    item.IsSelected = false;
                    item.IsPreview = false;
                    item.SlotIndex = null;
                }

                // Random keys shuffle the photos; up to RequiredPhotoCount are taken and given
                // slots 0, 1, 2 … in that order. For example, 9 photos with RequiredPhotoCount 4
                // put four photos into slots 0–3.
                var randomizedCaptureds = Captureds.OrderBy(x => _random.Next()).Take(Math.Min(minPhotoCount, Captureds.Count)).ToList();

                for (int i = 0; i < randomizedCaptureds.Count; i++)
                {
                    randomizedCaptureds[i].IsSelected = true;
                    randomizedCaptureds[i].SlotIndex = i;
                }

                foreach (var theme in Menu.Themes)
                    theme.IsSelected = false;

                foreach (var pallete in Menu.Pallets)
                    pallete.IsSelected = false;

                // With pallets shown, a coin flip picks a pallet or a theme; with pallets hidden
                // (FILMARK, CARIBOU_STYLE) only a theme is picked. SelectPallete and SelectTheme
                // each start their own preview in addition to the one below.
                if (this.PalleteVisiable == Visibility.Visible)
                {
                    if (_random.Next(0, 2) == 0 && Menu.Pallets.Any())
                        SelectPallete(Menu.Pallets[_random.Next(Menu.Pallets.Count)]);
                    else if (Menu.Themes.Any())
                        SelectTheme(Menu.Themes[_random.Next(Menu.Themes.Count)]);
                }
                else
                {
                    if (Menu.Themes.Any())
                        SelectTheme(Menu.Themes[_random.Next(Menu.Themes.Count)]);
                }

                foreach (var sticker in Menu.Stickers)
                {
                    sticker.IsSelected = false;
                    sticker.SlotIndex = null;
                }

                var slotCount = GetStickerSlotCount(Menu.Type);

                // Up to the layout's sticker slots are filled, for example 2 for SELFICARD and 9
                // for SELFIMIX, or fewer if the menu has fewer stickers.
                var randomizedStickers = Menu.Stickers.OrderBy(x => _random.Next()).Take(Math.Min(slotCount, Menu.Stickers.Count)).ToList();
                for (int i = 0; i < randomizedStickers.Count; i++)
                {
                    randomizedStickers[i].IsSelected = true;
                    randomizedStickers[i].SlotIndex = i;
                }

                // Print is offered only if enough photos existed. For example, 3 photos with
                // RequiredPhotoCount 4 leave it hidden.
                this.PrintVisiable = randomizedCaptureds.Count == minPhotoCount ? Visibility.Visible : Visibility.Hidden;

                Task.Run(() => { this.GeneratePreview(false); });
            }
            catch (Exception ex)
            {
                LogHandler.Log($"RandomizeSelections Error: {ex}", false);
            }
        }

        /// <summary>
        /// One static Random serves the shuffles and pose picks, so it is seeded once for the whole
        /// process.
        /// </summary>
        private static readonly Random _random = new();

        #endregion
    }
}
